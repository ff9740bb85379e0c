using System.Windows;
using System.Windows.Media;

namespace PelmeVio;

public partial class App : Application
{
    /// <summary>
    /// Runs on the UI thread. Every await below resumes there, so the windows it opens are created
    /// on that thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Setting Handled keeps the till running after a UI-thread exception. The error is logged
        // and shown instead of ending the process.
        DispatcherUnhandledException += (_, ev) =>
        {
            Log(ev.Exception);
            MessageBox.Show("Ошибка: " + ev.Exception.Message, "Mimeto Касса", MessageBoxButton.OK, MessageBoxImage.Error);
            ev.Handled = true;
        };
        Data = Storage.Load();
        int i = Array.IndexOf(e.Args, "--server");
        if (i >= 0 && i + 1 < e.Args.Length)
        {
            // The address given after --server is saved, so later runs use it without the flag.
            Data.ServerUrl = e.Args[i + 1].Trim().TrimEnd('/');
            Storage.Save(Data);
        }
        if (!string.IsNullOrWhiteSpace(Data.ServerUrl)) Api.BaseUrl = Data.ServerUrl;
        Api.Token = Data.Token;
        Theme.Apply(Data);
        PosLayout.Select(Data.PosLayout);
        // Масштаб интерфейса — на каждое окно программы.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            // A scale of 100, zero or a negative value leaves the window unscaled. For example,
            // 125 gives a 1.25 layout transform on both axes.
            if (s is Window w && w.Content is FrameworkElement fe && Data.UiScale is > 0 and not 100)
                fe.LayoutTransform = new ScaleTransform(Data.UiScale / 100.0, Data.UiScale / 100.0);
        }));

        // With no saved token there is nothing to check, so the login window opens without a
        // server call.
        if (string.IsNullOrEmpty(Data.Token)) { new LoginWindow().Show(); return; }
        var check = await Api.CheckAsync();
        // An explicit rejection or a valid:false answer clears the saved token. A failed request
        // with no answer keeps the token and falls through to the main window.
        if (check.Unauthorized || check is { Ok: true, Data.Valid: false })
        {
            Data.Token = null; Api.Token = null; Storage.Save(Data);
            new LoginWindow().Show();
            return;
        }
        if (check is { Ok: true, Data: { } c })
        {
            if (c.CafeSettings is { } cs) { Data.PickerEnabled = cs.PickerEnabled; Data.CourierCashToTill = cs.CourierCashToTill; }
            if (!string.IsNullOrEmpty(c.ShopName)) Data.ShopName = c.ShopName;
            Storage.Save(Data);
        }
        // Нет связи — работаем по кэшированному меню; без кэша LoadMenu вернёт ко входу.
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
    }
}
