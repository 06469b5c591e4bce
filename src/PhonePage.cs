using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

partial class SettingsWindow
{
    /// <summary>The "Phone remote" tab: the switch, the app's QR code, the network warnings and pairing.</summary>
    UIElement PhonePage()
    {
        var page = new StackPanel();
        var port = Note(L.F("Another program is using port {0}.", Phone.Port));
        var pairing = new StackPanel();
        void Shown() { port.Visibility = Phone.PortTaken && Prefs.Current.PhoneOn ? Visibility.Visible : Visibility.Collapsed; pairing.IsEnabled = Prefs.Current.PhoneOn; }

        CheckBox box = null!;
        box = Box("Control GlassDock from your phone (same Wi-Fi only)", Prefs.Current.PhoneOn, on =>
        {
            Prefs.Current.PhoneOn = on;
            Prefs.Current.Save();
            Shown();
            if (!on) { Phone.Stop(); return; }
            // The firewall's Yes/No and the script wait for the person, so they run off the UI thread.
            Task.Run(() =>
            {
                bool ok;
                try { ok = Phone.RuleOk() && Listen(); }
                catch (COMException) { ok = false; }   // the firewall service is not there to ask
                // A declined firewall leaves the switch off, as nothing is listening; a taken port keeps
                // it on and says so.
                Dispatcher.BeginInvoke(() => { if (!ok && !Phone.PortTaken) box.IsChecked = false; Shown(); });
            });
        });
        page.Children.Add(box);
        page.Children.Add(Note(L.T("Music, sound, NVIDIA clips and PC info from an Android phone on your home Wi-Fi. Windows asks Yes/No once, to let the phone through its firewall.")));
        if (Public())
            page.Children.Add(Note(L.T("Windows treats this network as public, so phones can't connect. In Windows Settings > Network, open your Wi-Fi and choose Private network.")));
        page.Children.Add(port);

        page.Children.Add(Heading("Android app"));
        var png = PngByteQRCodeHelper.GetQRCode(Updater.Site, 6, [0, 0, 0, 255], [255, 255, 255, 255], QRCodeGenerator.ECCLevel.M);
        var qr = new Image { Source = BitmapFrame.Create(new MemoryStream(png)), Width = 160, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 4) };
        // Each module stays a sharp square when the picture is scaled.
        RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
        page.Children.Add(qr);
        page.Children.Add(Note(L.F("Scan this with the phone's camera, or open {0} on the phone and press the Android button. It is always the newest version.", Updater.Site)));
        page.Children.Add(new TextBox { Text = Updater.Site, IsReadOnly = true, Foreground = Brushes.White, Background = Brushes.Transparent, BorderThickness = new(0) });
        page.Children.Add(Push("Copy link", () => Clipboard.SetText(Updater.Site)));

        page.Children.Add(Heading("Pairing"));
        var code = new StackPanel();
        var phones = new StackPanel();
        string? showing = null;
        List<PhoneDevice>? listed = null;
        void ShowCode((string code, string check)? shown)
        {
            showing = shown?.code;
            code.Children.Clear();
            if (shown is not { } c) { code.Children.Add(Push("Pair a phone", () => ShowCode(Phone.NewCode()))); return; }
            code.Children.Add(new TextBlock { Text = c.code, Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeights.SemiBold });
            code.Children.Add(Note(L.F("Type this code in the app within 2 minutes. The app then shows PC check {0}: press Pair only if it is the same. A different number means the phone app needs updating, or it isn't talking to this PC.", c.check)));
            code.Children.Add(Push("New code", () => ShowCode(Phone.NewCode())));
        }
        void ListPhones()
        {
            listed = Prefs.Current.Phones;
            phones.Children.Clear();
            foreach (var device in listed)
            {
                var row = new DockPanel { Margin = new(0, 2, 0, 2) };
                var remove = Push("Remove", () =>
                {
                    // A new list, so the phone's connection reads either list whole; its next request
                    // finds it gone.
                    Prefs.Current.Phones = Prefs.Current.Phones.Where(d => d != device).ToList();
                    Prefs.Current.Save();
                    ListPhones();
                });
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(new TextBlock { Text = device.Name + "  ·  " + device.Added.ToShortDateString(), Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                phones.Children.Add(row);
            }
        }
        ShowCode(null);
        ListPhones();
        pairing.Children.Add(code);
        pairing.Children.Add(phones);
        page.Children.Add(pairing);
        Shown();

        // Pairing happens on the phone's connection: the code goes away when it is used, voided or
        // expired, and a new phone joins the list.
        var watch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        watch.Tick += (_, _) =>
        {
            if (showing != null && Phone.Code != showing) ShowCode(null);
            if (listed != Prefs.Current.Phones) ListPhones();
        };
        watch.Start();
        Closed += (_, _) => watch.Stop();
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // False when the port is taken, which Phone.PortTaken then says.
        static bool Listen()
        {
            try { Phone.Start(); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        // Whether Windows treats a connected network as public, where the firewall rule does not apply.
        static bool Public()
        {
            // NET_FW_PROFILE2_PUBLIC is 4 in the mask of the profiles now in use.
            try { dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!; return ((int)policy.CurrentProfileTypes & 4) != 0; }
            catch (COMException) { return false; }
        }
    }
}
