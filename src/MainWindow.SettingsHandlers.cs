/*
 * Handlers behind the settings window: tab navigation, closing, a self-test of the marking-check
 * settings, and a save that copies every control into App.Data. Save_Click writes all fields into
 * App.Data, persists it with Storage.Save, and only then has the owning MainWindow rebuild
 * hardware, scale, idle lock, mode, product list and customer display from the new values.
 * MarkTest_Click and Save_Click share the markSaved flag. It tells a running self-test whether the
 * marking values it applied must be rolled back or kept because a save made them real.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PelmeVio;

public partial class MainWindow : Window
{
    private sealed partial class SettingsState
    {
        /// <summary>
        /// An unknown or null code gives IndexOf -1, which Math.Max turns into 0, so the first
        /// acquiring entry is shown instead of leaving the combo empty.
        /// </summary>
        internal void SelectAcquiring(string code)
        {
            cbAcq.SelectedIndex = Math.Max(0, Array.IndexOf(acqCodes, code));
        }

        /// <summary>
        /// Writes the unsaved marking fields into App.Data only for the self-test, then restores
        /// the previous values in finally, so a test never persists half-edited settings even when
        /// it throws. Settings saved while the test runs (markSaved) are kept.
        /// </summary>
        internal async void MarkTest_Click(object s, RoutedEventArgs e)
        {
            // Snapshot of the eight marking fields that ApplyMarkFields can change; the finally
            // block restores them by position, Item1 to Item8, so the tuple order must match.
            var save = (App.Data.MarkCheckMode, App.Data.MarkCheckTimeoutMs, App.Data.MarkLocalUrl, App.Data.MarkLocalLogin, App.Data.MarkLocalPassword, App.Data.MarkFnNumber, App.Data.MarkApiKey, App.Data.MarkOnlineUrl);
            // markSaved is cleared before the await, so only a save that happens while the test is
            // running sets it again. Disabling the button keeps a second test from starting and
            // overwriting the snapshot.
            try { markSaved = false; btnMarkTest.IsEnabled = false; lblMarkTest.Text = "Проверяю…"; ApplyMarkFields(cbMark.SelectedIndex, mkCodes, tbMarkTo.Text, tbMarkUrl.Text, tbMarkLogin.Text, tbMarkPass.Password, tbMarkFn.Text, tbMarkKey.Password, tbMarkApi.Text); lblMarkTest.Text = await TrueMark.SelfTestAsync(); }
            catch (Exception ex) { lblMarkTest.Text = "Ошибка проверки: " + ex.Message; }
            finally { if (!markSaved) { App.Data.MarkCheckMode = save.Item1; App.Data.MarkCheckTimeoutMs = save.Item2; App.Data.MarkLocalUrl = save.Item3; App.Data.MarkLocalLogin = save.Item4; App.Data.MarkLocalPassword = save.Item5; App.Data.MarkFnNumber = save.Item6; App.Data.MarkApiKey = save.Item7; App.Data.MarkOnlineUrl = save.Item8; } btnMarkTest.IsEnabled = true; }
        }

        /// <summary>
        /// SelectedIndex is -1 while nothing is selected; without the guard, views[-1] would throw.
        /// The views list is indexed in step with the navigation items.
        /// </summary>
        internal void Nav_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            if (nav.SelectedIndex >= 0)
            {
                host.Content = views[nav.SelectedIndex];
            }
        }

        /// <summary>
        /// Nothing is written to App.Data here, so edits that were not saved stay only in the
        /// discarded controls.
        /// </summary>
        internal void Close_Click(object s, RoutedEventArgs e)
        {
            win.Close();
        }

        /// <summary>
        /// Each control is read into App.Data. Blank text becomes null for optional strings.
        /// Numbers that do not parse fall back to a fixed default. A combo with no selection (-1)
        /// is clamped to index 0, except the tax-system combo, which falls back to index 1.
        /// </summary>
        internal void Save_Click(object s, RoutedEventArgs e)
        {
            App.Data.AtolConn = rbCom.IsChecked == true ? "com" : "usb";
            App.Data.AtolComPort = tbCom.Text.Trim();
            App.Data.SnoType = snoCodes[cbSno.SelectedIndex < 0 ? 1 : cbSno.SelectedIndex];
            App.Data.VatType = vatCodes[cbVat.SelectedIndex < 0 ? 0 : cbVat.SelectedIndex];
            // The manager PIN has three outcomes. A single dash clears it. An empty box keeps the
            // stored PIN untouched. Any other value is stored hashed, unless PinSecurity already
            // recognises it as a hash, so re-saving a stored hash does not hash it twice.
            string mgrPin = (tbMgr.Password ?? "").Trim();
            if (mgrPin == "-")
            {
                App.Data.ManagerPin = null;
            }
            else if (mgrPin.Length > 0)
            {
                App.Data.ManagerPin = PinSecurity.IsHashed(mgrPin) ? mgrPin : PinSecurity.Hash(mgrPin);
            }
            App.Data.SberMode = rbInt.IsChecked == true ? "integrated" : "standalone";
            App.Data.SberExe = string.IsNullOrWhiteSpace(tbExe.Text) ? null : tbExe.Text.Trim();
            App.Data.SberWorkDir = string.IsNullOrWhiteSpace(tbDir.Text) ? null : tbDir.Text.Trim();
            App.Data.FiscalDriver = fdrvCodes[cbFiscal.SelectedIndex < 0 ? 0 : cbFiscal.SelectedIndex];
            // The out variable num is reused by every later TryParse; each assignment reads it
            // right after its own parse, so the reuse is harmless. Text such as "COM3" does not
            // parse and gives port 1.
            App.Data.ShtrihPort = int.TryParse(tbShtrih.Text, out var num) ? num : 1;
            App.Data.DreamkasHost = string.IsNullOrWhiteSpace(tbDkHost.Text) ? "127.0.0.1" : tbDkHost.Text.Trim();
            App.Data.DreamkasPort = int.TryParse(tbDkPort.Text, out num) ? num : 8088;
            App.Data.DreamkasSerial = string.IsNullOrWhiteSpace(tbDkSn.Text) ? null : tbDkSn.Text.Trim();
            App.Data.MercuryPort = int.TryParse(tbMercPort.Text, out num) ? num : 1;
            App.Data.MercuryModel = string.IsNullOrWhiteSpace(tbMercModel.Text) ? "M185F" : tbMercModel.Text.Trim();
            // The cloud endpoint falls back to a built-in default URL when the box is blank.
            App.Data.CloudUrl = string.IsNullOrWhiteSpace(tbCloudUrl.Text) ? "https://online.atol.ru/possystem/v4" : tbCloudUrl.Text.Trim();
            App.Data.CloudLogin = string.IsNullOrWhiteSpace(tbCloudLogin.Text) ? null : tbCloudLogin.Text.Trim();
            App.Data.CloudPassword = string.IsNullOrWhiteSpace(tbCloudPass.Password) ? null : tbCloudPass.Password.Trim();
            App.Data.CloudGroup = string.IsNullOrWhiteSpace(tbCloudGroup.Text) ? null : tbCloudGroup.Text.Trim();
            App.Data.CloudInn = string.IsNullOrWhiteSpace(tbCloudInn.Text) ? null : tbCloudInn.Text.Trim();
            App.Data.CloudPaymentAddress = string.IsNullOrWhiteSpace(tbCloudAddr.Text) ? null : tbCloudAddr.Text.Trim();
            App.Data.AcqType = acqCodes[cbAcq.SelectedIndex < 0 ? 0 : cbAcq.SelectedIndex];
            // The dash entry in the bank list means no bank and is stored as null.
            App.Data.AcqBank = (cbBank.SelectedItem as string == "—") ? null : (cbBank.SelectedItem as string);
            App.Data.AcqExe = string.IsNullOrWhiteSpace(tbAcqExe.Text) ? null : tbAcqExe.Text.Trim();
            App.Data.AcqWorkDir = string.IsNullOrWhiteSpace(tbAcqDir.Text) ? null : tbAcqDir.Text.Trim();
            // The three argument templates keep their text untrimmed, while the other text fields
            // nearby are trimmed.
            App.Data.AcqSaleArgs = string.IsNullOrWhiteSpace(tbSale.Text) ? null : tbSale.Text;
            App.Data.AcqRefundArgs = string.IsNullOrWhiteSpace(tbRefund.Text) ? null : tbRefund.Text;
            App.Data.AcqSettleArgs = string.IsNullOrWhiteSpace(tbSettle.Text) ? null : tbSettle.Text;
            App.Data.AcqOkCode = int.TryParse(tbOk.Text, out num) ? num : 0;
            App.Data.AcqResultFile = string.IsNullOrWhiteSpace(tbResult.Text) ? null : tbResult.Text.Trim();
            App.Data.AcqCancelArgs = string.IsNullOrWhiteSpace(tbCancel.Text) ? null : tbCancel.Text.Trim();
            App.Data.AcqSlipFile = string.IsNullOrWhiteSpace(tbSlip.Text) ? null : tbSlip.Text.Trim();
            App.Data.AcqPrintSlip = chkSlip.IsChecked == true;
            // The timeout must be a positive number: "0", "-5" or "abc" all give 180 seconds.
            App.Data.AcqTimeoutSec = int.TryParse(tbAcqTimeout.Text, out num) && num > 0 ? num : 180;
            App.Data.AcqCurrency = string.IsNullOrWhiteSpace(tbCurrency.Text) ? null : tbCurrency.Text.Trim();
            App.Data.EgaisEnabled = cbEgais.IsChecked == true;
            App.Data.EgaisUtmUrl = string.IsNullOrWhiteSpace(tbUtm.Text) ? null : tbUtm.Text.Trim();
            App.Data.EgaisFsrarId = string.IsNullOrWhiteSpace(tbFsrar.Text) ? null : tbFsrar.Text.Trim();
            App.Data.EgaisKpp = string.IsNullOrWhiteSpace(tbKpp.Text) ? null : tbKpp.Text.Trim();
            App.Data.EgaisInn = string.IsNullOrWhiteSpace(tbInn.Text) ? null : tbInn.Text.Trim();
            // The marking fields are applied by the same helper the self-test uses, so a saved
            // configuration matches what was tested.
            ApplyMarkFields(cbMark.SelectedIndex, mkCodes, tbMarkTo.Text, tbMarkUrl.Text, tbMarkLogin.Text, tbMarkPass.Password, tbMarkFn.Text, tbMarkKey.Password, tbMarkApi.Text);
            // Setting the flag after the fields are applied tells a self-test still awaiting its
            // result to leave these values in place instead of restoring its snapshot.
            markSaved = true;
            App.Data.MarkBlockOnFail = chkMarkStrict.IsChecked == true;
            // A comma is swapped for a dot and the number is parsed with the invariant culture, so
            // "12,5" and "12.5" both give 12.5. A failed parse leaves pct at 0, so unreadable text
            // stores 0%.
            double.TryParse(tbPickup.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var pct);
            App.Data.PricePickupPct = pct;
            double.TryParse(tbDeliv.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out pct);
            App.Data.PriceDeliveryPct = pct;
            App.Data.AutoSendReport = cbAuto.IsChecked == true;
            App.Data.TgToken = string.IsNullOrWhiteSpace(tbTg.Password) ? null : tbTg.Password.Trim();
            App.Data.TgChatId = string.IsNullOrWhiteSpace(tbChat.Text) ? null : tbChat.Text.Trim();
            App.Data.SmtpHost = string.IsNullOrWhiteSpace(tbSmtp.Text) ? null : tbSmtp.Text.Trim();
            App.Data.SmtpPort = int.TryParse(tbPort.Text, out num) ? num : 587;
            App.Data.SmtpUser = string.IsNullOrWhiteSpace(tbSu.Text) ? null : tbSu.Text.Trim();
            // The password is stored exactly as typed, without trimming, so leading or trailing
            // spaces are kept.
            App.Data.SmtpPass = string.IsNullOrWhiteSpace(tbSp.Password) ? null : tbSp.Password;
            App.Data.SmtpFrom = string.IsNullOrWhiteSpace(tbFrom.Text) ? null : tbFrom.Text.Trim();
            App.Data.OwnerEmail = string.IsNullOrWhiteSpace(tbOwner.Text) ? null : tbOwner.Text.Trim();
            App.Data.ScalePort = string.IsNullOrWhiteSpace(tbScale.Text) ? null : tbScale.Text.Trim();
            // Index 0 of the printer list means no specific printer and stores null. Other indexes
            // read the same position in the printers list, which must stay in step with the combo
            // items.
            App.Data.PrinterName = cbPrn.SelectedIndex <= 0 ? null : printers[cbPrn.SelectedIndex];
            App.Data.Configured = true;
            App.Data.SoundEnabled = cbSound.IsChecked == true;
            App.Data.OrdersPath = string.IsNullOrWhiteSpace(tbOrders.Text) ? null : tbOrders.Text.Trim();
            App.Data.SoundFile = string.IsNullOrWhiteSpace(tbSound.Text) ? null : tbSound.Text.Trim();
            App.Data.ChatSoundFile = string.IsNullOrWhiteSpace(tbChatSound.Text) ? null : tbChatSound.Text.Trim();
            // A negative idle time is raised to 0, and unreadable text also gives 0.
            App.Data.IdleLockMinutes = int.TryParse(tbIdle.Text, out num) ? Math.Max(0, num) : 0;
            App.Data.PosMode = modeCodes[cbMode.SelectedIndex < 0 ? 0 : cbMode.SelectedIndex];
            App.Data.SellInNegative = chkNeg.IsChecked == true;
            App.Data.AskQtyOnAdd = chkAskQty.IsChecked == true;
            App.Data.WeightBarcodeIsPrice = chkWbPrice.IsChecked == true;
            App.Data.PickerEnabled = chkPicker.IsChecked == true;
            App.Data.CourierCashToTill = chkCourierCash.IsChecked == true;
            // The two flags are also sent to the server. The task is not awaited, so saving
            // continues without waiting for that call or seeing its result.
            _ = Api.SetCafeSettingsAsync(App.Data.PickerEnabled, App.Data.CourierCashToTill);
            App.Data.ScaleType = scaleTypeCodes[Math.Max(0, cbScaleType.SelectedIndex)];
            // Baud and data-bit entries that are not numbers store null instead of a value; the
            // parity entry "auto" is stored as null in the same way.
            App.Data.ScaleBaud = int.TryParse(scaleBaudCodes[Math.Max(0, cbScaleBaud.SelectedIndex)], out int serialValue) ? serialValue : null;
            string parity = scaleParCodes[Math.Max(0, cbScalePar.SelectedIndex)];
            App.Data.ScaleParity = parity != "auto" ? parity : null;
            App.Data.ScaleDataBits = int.TryParse(scaleBitsCodes[Math.Max(0, cbScaleBits.SelectedIndex)], out serialValue) ? serialValue : null;
            App.Data.ScalePluField = string.IsNullOrWhiteSpace(tbPlu.Text) ? null : tbPlu.Text.Trim();
            App.Data.ScannerType = scanCodes[Math.Max(0, cbScanner.SelectedIndex)];
            App.Data.ScannerPort = string.IsNullOrWhiteSpace(tbScanPort.Text) ? null : tbScanPort.Text.Trim();
            App.Data.CustomerDisplay = dispCodes[Math.Max(0, cbDisplay.SelectedIndex)];
            App.Data.CustomerDisplayPort = string.IsNullOrWhiteSpace(tbDispPort.Text) ? null : tbDispPort.Text.Trim();
            // An unreadable display baud entry falls back to 9600.
            App.Data.CustomerDisplayBaud = int.TryParse(dispBaudCodes[Math.Max(0, cbDispBaud.SelectedIndex)], out int displayValue) ? displayValue : 9600;
            // displayValue is reused for the monitor number (at least 0) and then for the
            // slideshow interval, which is at least 1 second and defaults to 10.
            App.Data.SecondMonitor = int.TryParse(tbMon.Text, out displayValue) ? Math.Max(0, displayValue) : 0;
            App.Data.SecondMonitorView = monViewCodes[Math.Max(0, cbMonView.SelectedIndex)];
            App.Data.SecondMonitorSlideshow = chkSlide.IsChecked == true;
            App.Data.SlideshowFolder = string.IsNullOrWhiteSpace(tbSlideDir.Text) ? null : tbSlideDir.Text.Trim();
            App.Data.SlideshowInterval = int.TryParse(tbSlideInt.Text, out displayValue) ? Math.Max(1, displayValue) : 10;
            App.Data.CashDrawer = drawerCodes[Math.Max(0, cbDrawer.SelectedIndex)];
            App.Data.CashDrawerCmd = string.IsNullOrWhiteSpace(tbDrawerCmd.Text) ? null : tbDrawerCmd.Text.Trim();
            App.Data.CashDrawerPort = string.IsNullOrWhiteSpace(tbDrawerPort.Text) ? null : tbDrawerPort.Text.Trim();
            App.Data.LabelPrinter = labelCodes[Math.Max(0, cbLabel.SelectedIndex)];
            App.Data.LabelPrinterName = string.IsNullOrWhiteSpace(tbLabelName.Text) ? null : tbLabelName.Text.Trim();
            App.Data.KbAutoLayout = chkKb.IsChecked == true;
            App.Data.OrgName = string.IsNullOrWhiteSpace(tbOrg.Text) ? null : tbOrg.Text.Trim();
            App.Data.OrgInn = string.IsNullOrWhiteSpace(tbOInn.Text) ? null : tbOInn.Text.Trim();
            App.Data.OrgKpp = string.IsNullOrWhiteSpace(tbOKpp.Text) ? null : tbOKpp.Text.Trim();
            App.Data.PointName = string.IsNullOrWhiteSpace(tbPoint.Text) ? null : tbPoint.Text.Trim();
            App.Data.PointAddress = string.IsNullOrWhiteSpace(tbPAddr.Text) ? null : tbPAddr.Text.Trim();
            App.Data.PointPhone = string.IsNullOrWhiteSpace(tbPPhone.Text) ? null : tbPPhone.Text.Trim();
            App.Data.PointInfo = string.IsNullOrWhiteSpace(tbPInfo.Text) ? null : tbPInfo.Text.Trim();
            App.Data.CashRounding = chkRound.IsChecked == true;
            App.Data.RoundToRuble = chkRoundRub.IsChecked == true;
            App.Data.CashInOutEnabled = chkInOut.IsChecked == true;
            App.Data.PrintXOnClose = chkXClose.IsChecked == true;
            App.Data.ProductView = pvCodes[Math.Max(0, cbView.SelectedIndex)];
            App.Data.ShowProductPhotos = chkPhotos.IsChecked == true;
            App.Data.LiteMode = chkLite.IsChecked == true;
            // The old layout is captured before it is overwritten, because the restart decision
            // below compares old against new.
            string posLayout = App.Data.PosLayout;
            App.Data.PosLayout = PosLayout.Codes[Math.Max(0, cbLay.SelectedIndex)];
            App.Data.UiTheme = Theme.Skins[Math.Max(0, cbSkin.SelectedIndex)];
            App.Data.UiDensity = Theme.Densities[Math.Max(0, cbDens.SelectedIndex)];
            // Touch mode is not a separate control; it follows from choosing the "touch" density.
            App.Data.TouchMode = App.Data.UiDensity == "touch";
            // The order timer polls every 8 seconds in lite mode and every 3 seconds otherwise,
            // taking effect without a restart.
            owner._orderTimer.Interval = TimeSpan.FromSeconds(App.Data.LiteMode ? 8 : 3);
            // The UI scale is clamped to 50–200 percent: "250" stores 200, "30" stores 50, and
            // text that does not parse stores 100.
            App.Data.UiScale = int.TryParse(tbScaleUi.Text, out int uiScale) ? Math.Max(50, Math.Min(200, uiScale)) : 100;
            // This is computed after the theme, density and layout fields are written, so
            // Theme.NeedsRestart sees the new values.
            bool look = Theme.NeedsRestart(App.Data) || posLayout != App.Data.PosLayout;
            App.Data.HallsEnabled = chkHalls.IsChecked == true;
            App.Data.FastModeNoModifiers = chkFast.IsChecked == true;
            App.Data.ApprovalsEnabled = chkApprovals.IsChecked == true;
            // Persisting happens before any hardware is rebuilt, so the owner's rebuild steps read
            // the values just saved.
            Storage.Save(App.Data);
            owner.RebuildHardware(false);
            // The scale object is recreated from the newly saved type and port, replacing the
            // previous instance.
            owner._scale = Scales.Create(App.Data.ScaleType, App.Data.ScalePort);
            owner.ApplyIdleSetting();
            owner.ApplyMode();
            owner.RenderProducts();
            owner.ApplyCustomerDisplay();
            // The settings window closes before the restart offer or the confirmation appears, so
            // neither dialog opens over it.
            win.Close();
            if (look)
            {
                owner.OfferRestartForLook();
            }
            else
            {
                MessageBox.Show("Настройки сохранены, оборудование переинициализировано.", "Настройки");
            }
        }
    }
}
