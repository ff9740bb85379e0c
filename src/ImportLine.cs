/*
 * Holds one import row: name, article and barcode text starting empty rather than null, plus
 * quantity and price.
 */
namespace PelmeVio
{
    public sealed class ImportLine
    {
        public string Name { get; set; } = "";
        public string Article { get; set; } = "";
        public string Barcode { get; set; } = "";
        public double Qty { get; set; }
        public double Price { get; set; }
    }
}
