/*
 * Provides a WPF window where the user signs in or registers through LicenseManager, then views
 * and manages the account's plan, subscription, payment and devices. The constructor builds a
 * header, a sign-in panel and an account panel inside rootPanel, and UpdateUi decides which panel
 * shows from LicenseManager.LoggedIn and forceSignIn. Every server action goes through
 * RunBusyAsync, which sets one shared busy flag, refreshes the controls and writes any exception
 * message to statusText. Unless sign-in is forced, loading the window fetches the subscription
 * settings and plan, then starts a 30-second timer that refreshes the plan. Payment and device
 * management open modal child windows built in code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using StringTables;

namespace App
{
    public class AccountWindow : Window
    {
        private readonly Brush textBrush = Brush(StringPool.Text194());
        private readonly Brush mutedBrush = Brush(StringPool.Text195());
        /// <summary>
        /// rootPanel receives, in order, the icon header, titleText, subtitleText, signInPanel,
        /// accountPanel and statusText; subscribePanel sits inside accountPanel so UpdateUi can
        /// hide it as a group.
        /// </summary>
        private readonly StackPanel rootPanel = new StackPanel { Margin = new Thickness(28) }, signInPanel = new StackPanel(), accountPanel = new StackPanel(), subscribePanel = new StackPanel();
        /// <summary>
        /// Started only after the first load finishes, and stopped by the Closed handler.
        /// </summary>
        private readonly DispatcherTimer refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        private TextBlock titleText, subtitleText, statusText, planText, stateText, confirmLabel;
        private TextBox emailBox;
        private PasswordBox passwordBox, confirmBox;
        private Button submitButton, toggleModeButton, subscribeButton, cancelButton, paymentButton;
        private CheckBox recurringCheck;
        /// <summary>
        /// busy blocks overlapping operations in RunBusyAsync; closed, set on Closed, stops
        /// UpdateUi and RunBusyAsync from touching controls afterwards; checkoutEnabled is set only
        /// by LoadSubscriptionAsync.
        /// </summary>
        private bool registerMode, busy, closed, checkoutEnabled;
        /// <summary>
        /// When true, the sign-in panel stays visible even if already logged in, the email box
        /// starts with StringPool.Text127 instead of the account id, and no refresh runs on load.
        /// </summary>
        private readonly bool forceSignIn;
        /// <summary>
        /// ResetAccountAsync puts subscriptionState back to its starting value; UpdateUi tests
        /// priceText.Length to pick the subscribe button label, so an empty priceText selects the
        /// fixed label.
        /// </summary>
        private string subscriptionState = StringPool.Text196(), priceText = StringPool.Text127();

        public AccountWindow(bool forceSignIn = false)
        {
            this.forceSignIn = forceSignIn;
            Title = StringPool.Text197(); Width = 500; Height = 740; MinWidth = 420; MinHeight = 580; Background = Brush(StringPool.Text198()); Foreground = textBrush; FontFamily = new FontFamily(StringPool.Text199()); WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = new ScrollViewer { Content = rootPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // BitmapCacheOption.OnLoad decodes the whole image before the using block disposes the
            // stream, so one frame can serve as both the window icon and the header image.
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringPool.Text023()))
            {
                BitmapFrame bf = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad); Icon = bf;
                StackPanel h = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
                h.Children.Add(new Image { Source = bf, Width = 36, Height = 36 });
                h.Children.Add(new TextBlock { Text = StringPool.Text000(), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = textBrush, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                rootPanel.Children.Add(h);
            }

            titleText = CreateText(StringPool.Text200(), 26); rootPanel.Children.Add(titleText); subtitleText = CreateText(StringPool.Text201(), 14, true); rootPanel.Children.Add(subtitleText);
            rootPanel.Children.Add(signInPanel); BuildSignInPanel(); rootPanel.Children.Add(accountPanel); BuildAccountPanel(); statusText = CreateText(StringPool.Text127(), 13, true); rootPanel.Children.Add(statusText);

            // Ticks while logged out do nothing, and a tick arriving while another operation is
            // busy is dropped by RunBusyAsync rather than queued.
            refreshTimer.Tick += async (sender, args) => { if (LicenseManager.LoggedIn) await RunBusyAsync(RefreshPlanAsync); };
            // The timer starts only after the first full refresh completes, and not at all if the
            // window was closed while that refresh was running.
            if (!forceSignIn) Loaded += async (sender, args) => { await RunBusyAsync(RefreshAllAsync); if (!closed) refreshTimer.Start(); };
            // UpdateUi runs once here so the panels have the right visibility before any server
            // data arrives.
            Closed += (sender, args) => { closed = true; refreshTimer.Stop(); }; UpdateUi();
        }

        /// <summary>
        /// Parses a colour string through BrushConverter into a brush.
        /// </summary>
        private static Brush Brush(string s) => (Brush)new BrushConverter().ConvertFromString(s);
        private TextBlock CreateText(string s, int n = 14, bool muted = false) => new TextBlock { Text = s, FontSize = n, Foreground = muted ? mutedBrush : textBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        /// <summary>
        /// Appends the button to the given panel and returns it so the caller can wire Click; a
        /// primary button gets a filled textBrush background, white text and no border.
        /// </summary>
        private Button AddButton(StackPanel p, string s, bool primary = false)
        {
            Button b = new Button { Content = s, Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 6, 0, 6), Background = primary ? textBrush : Brushes.Transparent, Foreground = primary ? Brushes.White : textBrush, BorderBrush = Brush(StringPool.Text192()), BorderThickness = new Thickness(primary ? 0 : 1), Cursor = Cursors.Hand };
            p.Children.Add(b); return b;
        }
        private PasswordBox CreatePasswordBox() => new PasswordBox { Padding = new Thickness(10), FontSize = 16, Background = Brushes.White, Foreground = textBrush, BorderBrush = Brush(StringPool.Text193()), Margin = new Thickness(0, 0, 0, 6) };

        /// <summary>
        /// The confirm label and box are always created here; UpdateUi shows them only in register
        /// mode.
        /// </summary>
        private void BuildSignInPanel()
        {
            signInPanel.Children.Add(CreateText(StringPool.Text202()));
            emailBox = new TextBox { Text = forceSignIn ? StringPool.Text127() : LicenseManager.AccountId, Padding = new Thickness(10), FontSize = 16, Background = Brushes.White, Foreground = textBrush, BorderBrush = Brush(StringPool.Text193()) };
            signInPanel.Children.Add(emailBox);
            signInPanel.Children.Add(CreateText(StringPool.Text203()));
            passwordBox = CreatePasswordBox(); signInPanel.Children.Add(passwordBox);
            signInPanel.Children.Add(CreateText(StringPool.Text204(), 12, true));
            confirmLabel = CreateText(StringPool.Text205()); signInPanel.Children.Add(confirmLabel);
            confirmBox = CreatePasswordBox(); signInPanel.Children.Add(confirmBox);
            submitButton = AddButton(signInPanel, StringPool.Text200(), true); submitButton.Click += OnSubmitClick;
            toggleModeButton = AddButton(signInPanel, StringPool.Text206()); toggleModeButton.Click += OnToggleModeClick;
        }

        /// <summary>
        /// Buttons outside subscribePanel have no visibility rules of their own except payment and
        /// cancel; the rest follow accountPanel's visibility.
        /// </summary>
        private void BuildAccountPanel()
        {
            planText = CreateText(StringPool.Text127(), 19); accountPanel.Children.Add(planText);
            stateText = CreateText(StringPool.Text127(), 14, true); accountPanel.Children.Add(stateText);
            accountPanel.Children.Add(subscribePanel);
            subscribePanel.Children.Add(CreateText(StringPool.Text207(), 14, true));
            recurringCheck = new CheckBox { Foreground = textBrush, Margin = new Thickness(0, 14, 0, 10) };
            subscribePanel.Children.Add(recurringCheck);
            // Both handlers rerun UpdateUi because subscribeButton is enabled only while
            // recurringCheck is checked.
            recurringCheck.Checked += OnRecurringChecked; recurringCheck.Unchecked += OnRecurringUnchecked;
            subscribeButton = AddButton(subscribePanel, StringPool.Text208(), true); subscribeButton.Click += OnRenewClick;
            paymentButton = AddButton(accountPanel, StringPool.Text209()); paymentButton.Click += OnPaymentClick;
            cancelButton = AddButton(accountPanel, StringPool.Text210()); cancelButton.Click += OnCancelClick;
            AddButton(accountPanel, StringPool.Text211()).Click += OnRefreshPlanClick;
            AddButton(accountPanel, StringPool.Text212()).Click += OnDevicesClick;
            AddButton(accountPanel, StringPool.Text213()).Click += OnPortalClick;
            AddButton(accountPanel, StringPool.Text214()).Click += OnResetClick;
        }

        /// <summary>
        /// Returns at once if another operation is running or the window is closed, so a second
        /// click during a sign-in is ignored. Exceptions from the action become statusText, and the
        /// finally block always clears busy and refreshes the controls, so a failure never leaves
        /// the window disabled.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            if (busy || closed) return; busy = true; UpdateUi();
            try { await action(); } catch (Exception ex) { if (!closed) statusText.Text = ex.Message; } finally { busy = false; UpdateUi(); }
        }
        private async Task SubmitCredentialsAsync()
        {
            // The password length must be from 12 to 128 characters inclusive; the confirm match
            // is required only in register mode. Both failures throw, and RunBusyAsync shows the
            // message.
            if (passwordBox.Password.Length < 12 || passwordBox.Password.Length > 128) throw new Exception(StringPool.Text277()); if (registerMode && passwordBox.Password != confirmBox.Password) throw new Exception(StringPool.Text278());
            // The email is trimmed but the password is sent exactly as typed; registerMode tells
            // RegisterDeviceAsync whether to create an account or sign in.
            statusText.Text = registerMode ? StringPool.Text280() : StringPool.Text279(); await LicenseManager.RegisterDeviceAsync(emailBox.Text.Trim(), passwordBox.Password, registerMode);
            // The inputs and the consent checkbox are cleared only after RegisterDeviceAsync
            // succeeds; if it throws, the typed values stay for another try.
            passwordBox.Clear(); confirmBox.Clear(); recurringCheck.IsChecked = false; statusText.Text = StringPool.Text281(); await LoadSubscriptionAsync(); await RefreshPlanAsync();
        }
        private async Task RefreshAllAsync()
        {
            // The subscription settings are requested whenever the service is configured, but the
            // plan only once a user is logged in.
            await LoadSubscriptionAsync(); if (LicenseManager.LoggedIn) await RefreshPlanAsync();
        }
        /// <summary>
        /// Switching mode clears both password boxes so a password never carries over between
        /// sign-in and register.
        /// </summary>
        private void OnToggleModeClick(object s, RoutedEventArgs e) { registerMode = !registerMode; passwordBox.Clear(); confirmBox.Clear(); statusText.Text = StringPool.Text127(); UpdateUi(); }
        private void OnRecurringChecked(object s, RoutedEventArgs e) { UpdateUi(); }
        private void OnRecurringUnchecked(object s, RoutedEventArgs e) { UpdateUi(); }

        private async Task LoadSubscriptionAsync()
        {
            // Returns without changes when LicenseManager is not configured, leaving
            // checkoutEnabled false and priceText at its starting value. Unlike every other
            // request here, this one passes false as the last argument.
            if (!LicenseManager.Configured) return; Dictionary<string, object> r = await LicenseManager.SendApiRequestAsync(StringPool.Text282(), StringPool.Text272(), null, false);
            // Checkout is enabled only when the boolean field is true and the string field equals
            // StringPool.Text285.
            checkoutEnabled = Convert.ToBoolean(r[StringPool.Text283()]) && LicenseManager.GetStringValue(r, StringPool.Text284()) == StringPool.Text285();
            // The price field is divided by 100, so 1999 becomes 19.99 before formatting with the
            // pooled format and culture; the checkbox content is a wrapping TextBlock so long text
            // fits.
            priceText = (Convert.ToDecimal(r[StringPool.Text286()]) / 100m).ToString(StringPool.Text287(), CultureInfo.GetCultureInfo(StringPool.Text288())); recurringCheck.Content = CreateText(StringPool.Text289() + priceText + StringPool.Text290(), 13);
        }
        private async Task RefreshPlanAsync()
        {
            // The license token in the response is verified before the state is read, so a failed
            // verification throws and leaves subscriptionState and both labels unchanged.
            Dictionary<string, object> r = await LicenseManager.SendApiRequestAsync(StringPool.Text291(), StringPool.Text272(), null, true); LicenseManager.VerifyLicenseToken((Dictionary<string, object>)r[StringPool.Text270()]); subscriptionState = LicenseManager.GetStringValue(r, StringPool.Text292());
            // Four known state values map to their own labels; any other value, including an empty
            // one, gets StringPool.Text294.
            stateText.Text = subscriptionState == StringPool.Text221() ? StringPool.Text298() : subscriptionState == StringPool.Text222() ? StringPool.Text297() : subscriptionState == StringPool.Text293() ? StringPool.Text296() : subscriptionState == StringPool.Text226() ? StringPool.Text295() : StringPool.Text294();
            // Both timestamps are Unix epoch milliseconds; a missing or null field gives 0, which
            // is never after now.
            long paidUntil = GetLong(r, StringPool.Text299()), renewsAt = GetLong(r, StringPool.Text300()), now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // Lifetime wins, then a future renewal date, then a future paid-until date. For
            // example, renewsAt 0 with paidUntil one day ahead shows StringPool.Text302 plus that
            // date.
            planText.Text = LicenseManager.IsLifetime ? StringPool.Text304() : renewsAt > now ? StringPool.Text303() + FormatDate(renewsAt) : paidUntil > now ? StringPool.Text302() + FormatDate(paidUntil) : StringPool.Text301();
        }
        private static long GetLong(Dictionary<string, object> r, string k)
        {
            // Converts with Convert.ToInt64, so a numeric string is accepted but a non-numeric
            // value throws.
            object v; return r.TryGetValue(k, out v) && v != null ? Convert.ToInt64(v) : 0;
        }
        private static string FormatDate(long ms)
        {
            // Epoch milliseconds are read as UTC and shown in the machine's local time zone.
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToLocalTime();
            return d.ToString(StringPool.Text215());
        }
        private void UpdateUi()
        {
            // u is true only when logged in and sign-in is not forced; it selects exactly one of
            // the two panels.
            if (closed) return; bool u = !forceSignIn && LicenseManager.LoggedIn; signInPanel.Visibility = u ? Visibility.Collapsed : Visibility.Visible; accountPanel.Visibility = u ? Visibility.Visible : Visibility.Collapsed;
            titleText.Text = u ? StringPool.Text217() : registerMode ? StringPool.Text216() : StringPool.Text200(); subtitleText.Text = u ? LicenseManager.AccountId : registerMode ? StringPool.Text218() : StringPool.Text201(); confirmLabel.Visibility = confirmBox.Visibility = registerMode ? Visibility.Visible : Visibility.Collapsed;
            // Sign-in controls need LicenseManager.Configured as well as an idle window, so an
            // unconfigured install can type but never submit.
            submitButton.Content = busy ? StringPool.Text219() : registerMode ? StringPool.Text216() : StringPool.Text200(); toggleModeButton.Content = registerMode ? StringPool.Text220() : StringPool.Text206(); submitButton.IsEnabled = toggleModeButton.IsEnabled = !busy && LicenseManager.Configured; emailBox.IsEnabled = passwordBox.IsEnabled = confirmBox.IsEnabled = !busy;
            // Payment stays hidden for lifetime plans and is disabled when checkout is off or the
            // state equals StringPool.Text221.
            paymentButton.Visibility = u && !LicenseManager.IsLifetime ? Visibility.Visible : Visibility.Collapsed; paymentButton.IsEnabled = !busy && checkoutEnabled && subscriptionState != StringPool.Text221();
            // Subscribing needs a logged-in user, an idle window, enabled checkout, the consent
            // box checked and a state other than StringPool.Text221; when the state is
            // StringPool.Text222 the button gets its own label.
            subscribePanel.Visibility = u && !LicenseManager.IsLifetime && subscriptionState != StringPool.Text221() ? Visibility.Visible : Visibility.Collapsed; subscribeButton.Content = subscriptionState == StringPool.Text222() ? StringPool.Text225() : priceText.Length > 0 ? StringPool.Text223() + priceText + StringPool.Text224() : StringPool.Text208(); subscribeButton.IsEnabled = !busy && checkoutEnabled && u && recurringCheck.IsChecked == true && subscriptionState != StringPool.Text221();
            // Cancel appears only for three of the state values; its enabled state depends solely
            // on busy.
            cancelButton.Visibility = u && (subscriptionState == StringPool.Text222() || subscriptionState == StringPool.Text221() || subscriptionState == StringPool.Text226()) ? Visibility.Visible : Visibility.Collapsed; cancelButton.IsEnabled = !busy; recurringCheck.IsEnabled = !busy;
        }

        /// <summary>
        /// Rechecks consent here as well as in UpdateUi, then sends a consent payload and expects a
        /// checkout URL back.
        /// </summary>
        private async Task StartRenewalAsync()
        {
            if (recurringCheck.IsChecked != true) throw new Exception(StringPool.Text305());

            Dictionary<string, object> p = await LicenseManager.SendApiRequestAsync(StringPool.Text291(), StringPool.Text268(), new RecurringConsent<bool>(true), true);
            string u = LicenseManager.GetStringValue(p, StringPool.Text306());
            Uri h;
            // The returned URL must be absolute and match the expected scheme and host exactly, or
            // it throws before anything is launched.
            if (!Uri.TryCreate(u, UriKind.Absolute, out h) ||
                h.Scheme != StringPool.Text181() || h.Host != StringPool.Text307()) throw new Exception(StringPool.Text308());

            // UseShellExecute hands the URL to the system's default handler.
            ProcessStartInfo i = new ProcessStartInfo(u) { UseShellExecute = true };
            Process.Start(i);

            // The plan is refreshed right away; a checkout finished later shows up on a timer tick
            // or the refresh button.
            this.statusText.Text = StringPool.Text309();
            await this.RefreshPlanAsync();
        }
        private async Task CancelSubscriptionAsync()
        {
            // The request carries an empty payload object; the plan is refreshed afterwards to
            // show the new state.
            await LicenseManager.SendApiRequestAsync(StringPool.Text274(), StringPool.Text268(), new EmptyPayload(), true);
            await RefreshPlanAsync();
        }
        private async Task ResetAccountAsync()
        {
            // After logout, RunBusyAsync's final UpdateUi sees LoggedIn false and switches back to
            // the sign-in panel; checkoutEnabled and priceText keep their values.
            await LicenseManager.LogoutAsync();
            subscriptionState = StringPool.Text196();
            recurringCheck.IsChecked = false;
            statusText.Text = StringPool.Text276();
        }
        /// <summary>
        /// These async void handlers are safe to leave unobserved only because RunBusyAsync catches
        /// every exception from the action.
        /// </summary>
        private async void OnSubmitClick(object s, RoutedEventArgs e) => await RunBusyAsync(SubmitCredentialsAsync);
        private async void OnRenewClick(object s, RoutedEventArgs e) => await RunBusyAsync(StartRenewalAsync);
        private async void OnPaymentClick(object s, RoutedEventArgs e) => await RunBusyAsync(ShowQrCodeAsync);
        private async void OnRefreshPlanClick(object s, RoutedEventArgs e) => await RunBusyAsync(RefreshPlanAsync);
        private async void OnDevicesClick(object s, RoutedEventArgs e) => await RunBusyAsync(ShowDevicesAsync);
        private async void OnResetClick(object s, RoutedEventArgs e) => await RunBusyAsync(ResetAccountAsync);
        private async void OnCancelClick(object s, RoutedEventArgs e)
        {
            // Choosing No does nothing; the request runs only after an explicit Yes.
            if (MessageBox.Show(this, StringPool.Text275(), StringPool.Text000(), MessageBoxButton.YesNo) == MessageBoxResult.Yes) await RunBusyAsync(CancelSubscriptionAsync);
        }
        /// <summary>
        /// Runs outside RunBusyAsync, so the portal opens even while another operation is busy.
        /// </summary>
        private static void OnPortalClick(object s, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(LicenseManager.PortalUrl) { UseShellExecute = true });
        }
        private async Task ShowQrCodeAsync()
        {
            string path = StringPool.Text310();
            string method = StringPool.Text268();
            // A fresh GUID is sent with every request, so each payment attempt carries its own
            // identifier.
            string requestId = Guid.NewGuid().ToString();
            Dictionary<string, object> r = await LicenseManager.SendApiRequestAsync(path, method, new RequestIdentifier<string>(requestId), true);
            string
                shareId = LicenseManager.GetStringValue(r, StringPool.Text311()),
                shareUrl = LicenseManager.GetStringValue(r, StringPool.Text312());

            // FromBase64String throws FormatException on invalid input; the 500000-byte cap is
            // checked on the decoded bytes, before any image decoding.
            byte[] bytes = Convert.FromBase64String(LicenseManager.GetStringValue(r, StringPool.Text313()));
            if (bytes.Length > 500000) throw new Exception(StringPool.Text314());

            BitmapImage qr = new BitmapImage();
            using (MemoryStream m = new MemoryStream(bytes))
            {
                // OnLoad caching makes EndInit read the whole stream before the using block
                // disposes it, and Freeze locks the bitmap against further changes.
                qr.BeginInit();
                qr.CacheOption = BitmapCacheOption.OnLoad;
                qr.StreamSource = m;
                qr.EndInit();
                qr.Freeze();
            }

            StackPanel p = new StackPanel { Margin = new Thickness(24) };
            // The dialog is owned by this window and takes its icon and background.
            Window d = new Window
            {
                Title = StringPool.Text315(),
                Width = 440,
                Height = 650,
                Owner = this,
                Icon = Icon,
                Background = Background,
                Content = new ScrollViewer { Content = p }
            };

            p.Children.Add(this.CreateText(StringPool.Text316() + this.priceText + StringPool.Text317(), 23));
            p.Children.Add(this.CreateText(StringPool.Text318(), 13, true));
            p.Children.Add(new Image
            {
                Source = qr,
                Width = 240,
                Height = 240,
                Margin = new Thickness(0, 14, 0, 14)
            });
            p.Children.Add(new TextBox { Text = shareUrl, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });

            Button copyB = this.AddButton(p, StringPool.Text319());
            copyB.Click += (sender, args) =>
            {
                Clipboard.SetText(shareUrl);
            };

            TextBlock copyMsg = this.CreateText(StringPool.Text320(), 13);
            p.Children.Add(copyMsg);

            Button verifyB = this.AddButton(p, StringPool.Text321());
            // Runs outside RunBusyAsync with its own try/catch, writing success or the error text
            // into copyMsg; the share id is URL-escaped before it joins the path.
            verifyB.Click += async (sender, args) =>
            {
                try
                {
                    Dictionary<string, object> rCheck = await LicenseManager.SendApiRequestAsync(
                        StringPool.Text333() + Uri.EscapeDataString(shareId),
                        StringPool.Text272(),
                        null,
                        true);
                    LicenseManager.VerifyLicenseToken((Dictionary<string, object>)rCheck[StringPool.Text270()]);
                    // Only the value StringPool.Text334 counts as success; any other state is
                    // shown after StringPool.Text335.
                    bool vOk = LicenseManager.GetStringValue(rCheck, StringPool.Text292()) == StringPool.Text334();
                    copyMsg.Text = vOk
                        ? StringPool.Text336()
                        : StringPool.Text335() + LicenseManager.GetStringValue(rCheck, StringPool.Text292());
                    // Refreshes the main window's labels behind the dialog, bypassing the busy
                    // check because the outer operation is still running.
                    await this.RefreshPlanAsync();
                }
                catch (Exception ex) { copyMsg.Text = ex.Message; }
            };
            // ShowDialog blocks until the dialog closes, so the RunBusyAsync that started this
            // stays busy the whole time and timer ticks in the meantime are dropped.
            d.ShowDialog();
        }
        private async Task ShowDevicesAsync()
        {
            Dictionary<string, object> p = await LicenseManager.SendApiRequestAsync(StringPool.Text322(), StringPool.Text272(), null, true);

            StackPanel devicesPanel = new StackPanel { Margin = new Thickness(24) };
            Window devicesWindow = new Window
            {
                Title = StringPool.Text323(),
                Width = 460,
                Height = 560,
                Owner = this,
                Icon = Icon,
                Background = Background,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer { Content = devicesPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };

            devicesPanel.Children.Add(this.CreateText(StringPool.Text212(), 23));
            devicesPanel.Children.Add(this.CreateText(StringPool.Text324(), 14, true));

            // Each list item is cast to a dictionary; a wrong shape throws before the window opens
            // and RunBusyAsync reports it.
            foreach (object item in (IEnumerable)p[StringPool.Text100()])
            {
                Dictionary<string, object> device = (Dictionary<string, object>)item;
                string deviceId = LicenseManager.GetStringValue(device, StringPool.Text325());
                string deviceName = LicenseManager.GetStringValue(device, StringPool.Text326());

                // deviceId and deviceName are declared inside the loop, so each button's handler
                // captures its own device.
                Button revokeButton = this.AddButton(devicesPanel, StringPool.Text327() + deviceName);
                revokeButton.Click += async (sender, args) =>
                {
                    if (MessageBox.Show(devicesWindow, StringPool.Text327() + deviceName + StringPool.Text337(),
                        StringPool.Text000(), MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                    // The button is disabled while the request runs so it cannot be revoked twice;
                    // on success it is removed, on failure it is re-enabled after the error is
                    // shown.
                    revokeButton.IsEnabled = false;
                    try
                    {
                        await LicenseManager.SendApiRequestAsync(StringPool.Text338() + Uri.EscapeDataString(deviceId),
                            StringPool.Text339(), null, true);
                        devicesPanel.Children.Remove(revokeButton);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(devicesWindow, ex.Message, StringPool.Text000());
                        revokeButton.IsEnabled = true;
                    }
                };
            }
            // As with the payment dialog, the outer busy state lasts until this window is closed.
            devicesWindow.ShowDialog();
        }
    }
}
