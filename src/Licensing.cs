/*
 * Handles the licence and also declares the interop types for the full-screen colour effect. Load
 * reads the encrypted licence, checks its signature, machine binding and validity window through
 * Validate, and refuses to start if the clock appears to have moved backwards. Activate posts a
 * key to the online service, validates the returned licence, stores it and refreshes Current.
 * Window builds either the key-entry form or the subscription form, and the subscription form
 * reads Current. Current is the shared state, so Load or Activate must succeed before the
 * subscription view has anything to show.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObleTix
{
    static class Licensing
    {
        /// <summary>
        /// One serializer is shared by every method here. It handles the request body, the
        /// envelope, the payload and the activation reply.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        const string LicenseFile = "license.dat", ClockFile = "license-clock.dat";
        /// <summary>
        /// Both stored files live in the per-user local application data folder, so each Windows
        /// user has their own licence.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleTix");
        /// <summary>
        /// Holds the last licence that passed validation, or null after a failed Load. Window reads
        /// it to show the countdown.
        /// </summary>
        public static LicensePayload Current;

        /// <summary>
        /// Returns a 64-character lowercase hex SHA-256 of a fixed prefix plus the Windows
        /// MachineGuid. The licence payload must carry this exact string, and the same value is
        /// sent on activation.
        /// </summary>
        public static string MachineId()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            using (var sha = SHA256.Create())
            {
                var guid = key == null ? null : key.GetValue("MachineGuid") as string;
                // If the machine cannot be identified, the exception propagates, so every later
                // Validate fails.
                if (string.IsNullOrWhiteSpace(guid)) throw new Exception("Не удалось определить компьютер.");
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("Calvino:" + guid))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public static LicensePayload Validate(string text)
        {
            // The envelope carries a base64 payload, a base64 signature and an algorithm tag. Any
            // algorithm other than RSA-SHA256 is refused before any decoding happens.
            var envelope = Json.Deserialize<LicenseEnvelope>(text);
            if (envelope == null || envelope.algorithm != "RSA-SHA256") throw new Exception("Неверная лицензия.");
            var payloadBytes = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider())
            using (var stream = typeof(Licensing).Assembly.GetManifestResourceStream("Calvino.LicensePublicKey"))
            using (var reader = new StreamReader(stream))
            {
                // The public key is read as RSA XML from an embedded resource. PersistKeyInCsp is
                // false, so nothing is left in the machine key store.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd());
                // The signature covers the raw payload bytes, so the JSON is only parsed after the
                // signature has been verified.
                if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature)))
                    throw new Exception("Подпись лицензии недействительна.");
            }
            var p = Json.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes));
            DateTimeOffset issued, expires;
            // Besides the machine match, the validity window must be positive and at most 30 days.
            // For example, issued at T and expiring at T+30d passes, while T+30d plus one second
            // is rejected.
            if (p == null || p.version != 1 || p.product != "Calvino" || p.machineId != MachineId() ||
                !DateTimeOffset.TryParse(p.activatedAt, out issued) || !DateTimeOffset.TryParse(p.expiresAt, out expires) ||
                expires <= issued || (expires - issued) > TimeSpan.FromDays(30))
                throw new Exception("Лицензия не подходит этому компьютеру.");
            // The five-minute slack tolerates small clock drift. A clock more than five minutes
            // before the issue time is treated as having been set back.
            if (DateTimeOffset.UtcNow < issued.AddMinutes(-5)) throw new Exception("Проверьте дату и время компьютера.");
            if (DateTimeOffset.UtcNow >= expires) throw new Exception("Срок подписки истёк.");
            return p;
        }

        static void Save(string name, string text)
        {
            Directory.CreateDirectory(Folder);
            var path = Path.Combine(Folder, name);
            var temp = path + ".tmp";
            // DPAPI with CurrentUser scope ties the file to this Windows account, and Read can
            // only decrypt it under the same account.
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
            // The data is written to a temp file first so a crash never leaves a half-written
            // target. File.Replace needs an existing destination, hence Move on first save.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        /// <summary>
        /// Throws if the file is missing or was encrypted by another user, and callers rely on
        /// catching that.
        /// </summary>
        static string Read(string name) { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Folder, name)), null, DataProtectionScope.CurrentUser)); }

        public static bool Load(out string error)
        {
            try
            {
                // Any failure here, including a missing file, goes to the catch block.
                Current = Validate(Read(LicenseFile));
                var clockPath = Path.Combine(Folder, ClockFile);
                // The clock file holds the last successful start time in round-trip format. An
                // unreadable value, or a current time more than five minutes earlier than it,
                // blocks the start.
                if (File.Exists(clockPath) && (!DateTimeOffset.TryParse(Read(ClockFile), out var lastSeen) || DateTimeOffset.UtcNow < lastSeen.AddMinutes(-5)))
                    throw new Exception("Проверьте дату и время компьютера.");
                // The timestamp is only refreshed after every check has passed, so a rejected
                // start never moves the stored time.
                Save(ClockFile, DateTimeOffset.UtcNow.ToString("O"));
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                Current = null;
                // With no licence file the user just needs a key. Otherwise the specific
                // validation message is shown.
                error = File.Exists(Path.Combine(Folder, LicenseFile)) ? ex.Message :
                    "Введите ключ доступа, полученный в Telegram-боте Calvino.";
                return false;
            }
        }

        public static async Task Activate(string key)
        {
            // The service base URL comes from the embedded build configuration.
            var uri = new Uri(AppBuild.FromEmbeddedConfiguration().LicenseUrl + "/licenses/activate");
            // Exceeding the 25-second timeout surfaces as TaskCanceledException, which the window
            // turns into a connection message.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) })
            using (var content = new StringContent(Json.Serialize(new { key, machineId = MachineId(), appVersion = "1.0.0" }), Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(uri, content))
            {
                var text = await response.Content.ReadAsStringAsync();
                var result = Json.Deserialize<ActivationResult>(text);
                // A non-success status, a missing ok flag or an empty licence all fail. The
                // server's own message is used when it supplies one.
                if (!response.IsSuccessStatusCode || result == null || !result.ok || string.IsNullOrWhiteSpace(result.license))
                    throw new Exception(result == null || string.IsNullOrWhiteSpace(result.message) ? "Activation failed." : result.message);
                // The licence is checked before saving, so a bad reply never overwrites a stored
                // working licence.
                Validate(result.license);
                Save(LicenseFile, result.license);
                // The old last-seen time is removed so the new licence starts without a stale
                // clock record.
                if (File.Exists(Path.Combine(Folder, ClockFile))) File.Delete(Path.Combine(Folder, ClockFile));
                // Reading back from disk confirms that the stored encrypted copy decrypts and
                // validates before Current is replaced.
                Current = Validate(Read(LicenseFile));
            }
        }

        public static Form Window(bool activation, string message)
        {
            // Equal minimum and maximum sizes, together with FixedSingle and no maximize box, keep
            // the window at one size.
            var form = new Form
            {
                Text = activation ? "Calvino - Активация" : "Calvino - Подписка",
                ClientSize = new Size(520, 340), MinimumSize = new Size(536, 379), MaximumSize = new Size(536, 379),
                StartPosition = FormStartPosition.CenterScreen, BackColor = GradientTheme.Canvas,
                ForeColor = GradientTheme.Text, Font = AppTypography.Create(11), MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedSingle, AutoScroll = false
            };
            // The six rows are: header, message, key or countdown, hint, details or link, and
            // button.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(24, 14, 24, 16), ColumnCount = 1, RowCount = 6,
                AutoScroll = false, GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            var header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 35, 48),
                Margin = new Padding(0, 0, 0, 6)
            };
            var logo = new PictureBox
            {
                Size = new Size(40, 40),
                Location = new Point(12, 7),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // The image is copied into a new Bitmap because Image.FromStream needs its stream kept
            // open. With a copy, the stream and source image can be disposed right away.
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("Calvino.Logo.png"))
            using (var image = Image.FromStream(stream))
                logo.Image = new Bitmap(image);
            // The copied bitmap belongs to the logo and is released with it.
            logo.Disposed += (_, __) => { if (logo.Image != null) logo.Image.Dispose(); };
            Label title = new Label
            {
                Text = "CALVINO",
                Location = new Point(64, 8),
                AutoSize = true,
                Font = AppTypography.Create(18, true),
                ForeColor = Color.FromArgb(115, 219, 250)
            };
            Label product = new Label
            {
                Text = activation ? "Активация подписки" : "Информация о подписке",
                Location = new Point(66, 34),
                AutoSize = true,
                Font = AppTypography.Create(8),
                ForeColor = GradientTheme.Muted
            };
            header.Controls.Add(logo);
            header.Controls.Add(title);
            header.Controls.Add(product);
            var info = new Label
            {
                Text = message, Dock = DockStyle.Fill,
                Font = AppTypography.Create(10), ForeColor = GradientTheme.Muted,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var key = new TextBox
            {
                Dock = DockStyle.Fill, MaxLength = 64, Font = AppTypography.Create(13, true), CharacterCasing = CharacterCasing.Upper,
                TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(28, 39, 47),
                ForeColor = GradientTheme.Text, Visible = activation, Margin = new Padding(0, 3, 0, 3)
            };
            var subscriptionDetails = new Label
            {
                Dock = DockStyle.Fill,
                Font = AppTypography.Create(11),
                ForeColor = GradientTheme.Text
            };
            // The countdown appears only in subscription mode with a loaded licence. Otherwise row
            // 2 stays empty.
            if (!activation && Current != null)
            {
                var end = DateTimeOffset.Parse(Current.expiresAt);
                key.Visible = false;
                var countdown = new Label
                {
                    Name = "SubscriptionCountdown",
                    Dock = DockStyle.Fill,
                    Font = AppTypography.Create(19, true),
                    ForeColor = GradientTheme.Accent,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                layout.Controls.Add(countdown, 0, 2);
                subscriptionDetails.Text =
                    "Активирована: " + DateTimeOffset.Parse(Current.activatedAt).ToLocalTime().ToString("dd.MM.yyyy HH:mm") +
                    "\nДействует до: " + end.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                var countdownTimer = new Timer { Interval = 1000 };
                // Remaining time is clamped at zero. For example, 2 days 3:04:05 left shows as "2
                // д. 03:04:05", and at zero the text changes and the timer stops.
                Action updateCountdown = () =>
                {
                    var remaining = end - DateTimeOffset.UtcNow;
                    if (remaining <= TimeSpan.Zero) remaining = TimeSpan.Zero;
                    countdown.Text = $"{remaining.Days} д. {remaining:hh\\:mm\\:ss}";
                    info.Text = remaining > TimeSpan.Zero ? "До окончания подписки" : "Срок подписки истёк";
                    if (remaining == TimeSpan.Zero) countdownTimer.Stop();
                };
                countdownTimer.Tick += (_, __) => updateCountdown();
                // The timer is not a child control, so it is disposed with the form explicitly.
                form.Disposed += (_, __) => countdownTimer.Dispose();
                // Calling the update once fills the label immediately instead of after the first
                // one-second tick.
                updateCountdown();
                if (end > DateTimeOffset.UtcNow) countdownTimer.Start();
            }
            var action = new Button { Text = activation ? "Активировать" : "Закрыть", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(31,123,133), ForeColor = Color.White, Font = AppTypography.Create(12, true), Margin = new Padding(0, 8, 0, 0) };
            action.FlatAppearance.BorderSize = 0;
            action.FlatAppearance.MouseOverBackColor = Color.FromArgb(39,145,153);
            action.FlatAppearance.MouseDownBackColor = Color.FromArgb(25,101,111);
            action.Click += async (_, __) =>
            {
                if (!activation) { form.Close(); return; }
                // A valid key is CALVINO- followed by five groups of eight hex digits, 53
                // characters in total, which fits MaxLength 64. A wrong format shows a hint
                // without contacting the service.
                if (!Regex.IsMatch(key.Text.Trim(), @"^CALVINO-(?:[A-F0-9]{8}-){4}[A-F0-9]{8}$", RegexOptions.IgnoreCase)) { info.Text = "Проверьте формат ключа CALVINO-."; return; }
                // Input is disabled while the request runs, so the key cannot be submitted twice.
                action.Enabled = false; key.Enabled = false; info.Text = "Проверка ключа...";
                // The form may be closed while awaiting the service, so IsDisposed is checked
                // before touching it. DialogResult OK tells the caller activation succeeded.
                try { await Activate(key.Text); if (!form.IsDisposed) { form.DialogResult = DialogResult.OK; form.Close(); } }
                catch (Exception ex) { if (!form.IsDisposed) { info.Text = ex is HttpRequestException || ex is TaskCanceledException ? "Не удалось связаться с сервисом активации." : ex.Message; action.Enabled = true; key.Enabled = true; } }
            };
            layout.Controls.Add(action, 0, 5);
            // Only the controls used by the current mode are added. The unused label is disposed
            // because no container owns it.
            if (!activation) layout.Controls.Add(subscriptionDetails, 0, 4);
            else subscriptionDetails.Dispose();
            layout.Controls.Add(info, 0, 1);
            layout.Controls.Add(header, 0, 0);

            // Новый ключ подписки вводится прямо в этом же окне.
            if (activation)
            {
                layout.Controls.Add(key, 0, 2);

                var hint = new Label
                {
                    Text = "Ключ вида CALVINO-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX",
                    Dock = DockStyle.Fill,
                    Font = AppTypography.Create(8),
                    ForeColor = GradientTheme.Muted,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                layout.Controls.Add(hint, 0, 3);

                var link = new LinkLabel
                {
                    Text = "Открыть @CalvinoTG_bot в Telegram",
                    Dock = DockStyle.Fill,
                    LinkColor = GradientTheme.Accent,
                    VisitedLinkColor = GradientTheme.Accent,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                link.LinkClicked += (_, __) =>
                {
                    try
                    {
                        // UseShellExecute is required so the address opens in the default handler.
                        Process.Start(new ProcessStartInfo("https://t.me/CalvinoTG_bot") { UseShellExecute = true });
                    }
                    catch (Exception)
                    {
                        // If nothing can open the address, the user is told where to get the key
                        // instead.
                        info.Text = "Откройте @CalvinoTG_bot в Telegram и скопируйте выданный ключ.";
                    }
                };
                layout.Controls.Add(link, 0, 4);
            }
            else
            {
                // The key box was never added in subscription mode, so it is disposed here.
                key.Dispose();
            }

            form.Controls.Add(layout);
            // Pressing Enter triggers the action button in both modes.
            form.AcceptButton = action;
            return form;
        }
    }
    /// <summary>
    /// A 5x5 colour matrix passed inline by value to the Magnification API. Values must hold
    /// exactly 25 floats for marshalling to work.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorMatrix { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public float[] Values; }
    static class Native
    {
        /// <summary>
        /// SetLastError lets a false return be examined through Marshal.GetLastWin32Error.
        /// MagInitialize must succeed before the full-screen colour effect functions are used.
        /// </summary>
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagInitialize();
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagUninitialize();
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagGetFullscreenColorEffect(ref ColorMatrix matrix);
        [DllImport("Magnification.dll", SetLastError = true)] public static extern bool MagSetFullscreenColorEffect(ref ColorMatrix matrix);
    }
}
