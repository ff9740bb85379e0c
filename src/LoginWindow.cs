using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelmeVio;

/// <summary>Вход кассы: логин и пароль кабинета Mimeto, при нескольких магазинах — выбор магазина.</summary>
public class LoginWindow : Window
{
    private readonly TextBox _login = new();
    private readonly PasswordBox _password = new();
    private readonly TextBlock _msg = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Button _go = new() { Content = "Войти", IsDefault = true };

    private static Brush Hex(string h) => Theme.Hex(h);

    public LoginWindow()
    {
        Title = "Вход — Mimeto Касса";
        Width = 420; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Hex("#171a21"); Foreground = Theme.Ink;
        _msg.Foreground = Hex("#e5484d");
        foreach (var c in new Control[] { _login, _password })
        {
            c.Background = Hex("#1e222b"); c.Foreground = Theme.Ink; c.BorderBrush = Hex("#2a2f3a");
            c.FontSize = 16; c.Padding = new Thickness(8, 6, 8, 6); c.Margin = new Thickness(0, 4, 0, 10);
        }
        _go.Padding = new Thickness(12, 9, 12, 9); _go.FontSize = 16; _go.Background = Hex("#f06a1f");
        _go.Foreground = Theme.OnAccent; _go.BorderThickness = new Thickness(0);
        _go.Click += async (_, _) => await LoginAsync();
        _login.Text = App.Data.LastLogin ?? "";

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = "Mimeto Касса", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
        root.Children.Add(new TextBlock { Text = "Сервер: " + Api.BaseUrl, Foreground = Theme.Dim, FontSize = 12, Margin = new Thickness(0, 0, 0, 14) });
        root.Children.Add(new TextBlock { Text = "Логин (e-mail или телефон)" });
        root.Children.Add(_login);
        root.Children.Add(new TextBlock { Text = "Пароль" });
        root.Children.Add(_password);
        root.Children.Add(_go);
        root.Children.Add(_msg);
        Content = root;
        Loaded += (_, _) => (_login.Text.Length > 0 ? (Control)_password : _login).Focus();
    }

    private async Task LoginAsync()
    {
        var login = _login.Text.Trim();
        var pass = _password.Password;
        if (login.Length == 0 || pass.Length == 0) { _msg.Text = "Введите логин и пароль."; return; }
        _go.IsEnabled = false; _msg.Text = "Вход…";
        try
        {
            var r = await Api.LoginAsync(login, pass);
            if (r is { Ok: true, Data.NeedsShop: true })
            {
                var shop = PickShop(r.Data.Shops ?? new());
                if (shop == null) { _msg.Text = "Магазин не выбран."; return; }
                r = await Api.LoginAsync(login, pass, shop.Id);
            }
            if (!r.Ok || r.Data == null || string.IsNullOrEmpty(r.Data.Token))
            {
                _msg.Text = r.Error ?? "Сервер не принял вход.";
                return;
            }
            Remember(login, r.Data);
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        finally { _go.IsEnabled = true; }
    }

    /// <summary>Сохраняет сессию: токен, магазин, реквизиты, сотрудников и настройки кафе.</summary>
    private static void Remember(string login, StationLoginData d)
    {
        var a = App.Data;
        a.LastLogin = login;
        a.Token = d.Token;
        Api.Token = d.Token;
        a.ShopName = d.ShopName;
        a.ShopId = d.ShopId;
        if (string.IsNullOrEmpty(a.PosMode) && d.ShopType is "shop" or "cafe") a.PosMode = d.ShopType;
        MainWindow.ApplyRequisites(d.Requisites);
        if (d.CafeSettings is { } cs) { a.PickerEnabled = cs.PickerEnabled; a.CourierCashToTill = cs.CourierCashToTill; }
        foreach (var s in d.Staff ?? new())
        {
            var c = a.Cashiers.FirstOrDefault(x => x.Name == s.Name);
            if (c == null) a.Cashiers.Add(c = new Cashier { Name = s.Name });
            if (!string.IsNullOrEmpty(s.Pin)) c.Pin = PinSecurity.IsHashed(s.Pin) ? s.Pin : PinSecurity.Hash(s.Pin);
            c.Role = s.Role; c.CanDiscount = s.CanDiscount; c.CanReturn = s.CanReturn; c.CanVoid = s.CanVoid;
            c.CanWarehouse = s.CanWarehouse; c.CanRevalue = s.CanRevalue; c.CanSettings = s.CanSettings;
            c.CanEmployees = s.CanEmployees; c.CanShift = s.CanShift; c.CanReports = s.CanReports;
        }
        Storage.Save(a);
    }

    private ShopChoice? PickShop(List<ShopChoice> shops)
    {
        ShopChoice? picked = null;
        var win = new Window
        {
            Title = "Выбор магазина", Owner = this, Width = 380, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Hex("#171a21"), Foreground = Theme.Ink,
        };
        var list = new ListBox { Background = Hex("#1e222b"), Foreground = Theme.Ink, BorderBrush = Hex("#2a2f3a"), FontSize = 15 };
        foreach (var s in shops) list.Items.Add(s.Name + (string.IsNullOrEmpty(s.City) ? "" : "  ·  " + s.City));
        list.SelectedIndex = shops.Count > 0 ? 0 : -1;
        var ok = new Button { Content = "Выбрать", IsDefault = true, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0), Background = Hex("#f06a1f"), Foreground = Theme.OnAccent, BorderThickness = new Thickness(0) };
        void Choose() { if (list.SelectedIndex >= 0) { picked = shops[list.SelectedIndex]; win.DialogResult = true; } }
        ok.Click += (_, _) => Choose();
        list.MouseDoubleClick += (_, _) => Choose();
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(ok, Dock.Bottom);
        root.Children.Add(ok);
        root.Children.Add(list);
        win.Content = root;
        win.ShowDialog();
        return picked;
    }
}
