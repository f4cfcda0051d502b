/*
 * Applies or resets a fixed set of driver profile settings for one game through NVAPI, and
 * supplies a navigation button, a countdown banner and two license record shapes for the UI.
 * PotatoDriver.Change loads the 64-bit NVAPI library and gets its query entry point. It resolves
 * every other entry point by numeric id, opens a settings session and writes a timestamped backup
 * file. It then finds or creates the game's profile, writes or restores each id from the paired
 * ids and values tables, and saves the session. SubscriptionBanner repaints every second, parsing
 * Licensing.Current.expiresAt into days and time remaining.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ObleTix
{
    /// <summary>
    /// Button that paints its own image and two-line caption over the base paint; it takes
    /// ownership of the bitmap passed in and disposes it with itself.
    /// </summary>
    internal sealed class PotatoNavigationButton : Button
    {
        private readonly Bitmap sticker;

        public PotatoNavigationButton(Bitmap image)
        {
            sticker = image;
            // The caption is painted in OnPaint rather than set through Text, so this name gives
            // accessibility tools the same label.
            AccessibleName = "POTATO GRAPHICS";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The image box is 40 by 44 pixels at x=7, centred vertically: for a 60-pixel-high
            // button the top is (60-44)/2 = 8.
            Rectangle imageBox = new Rectangle(7, (Height - 44) / 2, 40, 44);
            e.Graphics.DrawImage(sticker, imageBox);
            // The caption area starts at x=49, just right of the image, and leaves 4 pixels at the
            // right edge; Math.Max keeps the width at 1 or more when the button is narrower than
            // 53 pixels.
            TextRenderer.DrawText(
                e.Graphics,
                "POTATO\nGRAPHICS",
                Font,
                new Rectangle(49, 0, Math.Max(1, Width - 53), Height),
                ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmap is released only on explicit disposal, because the button owns it.
            if (disposing)
                sticker.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reaches NVAPI only through its query entry point; Change is the sole public call, and each
    /// call loads and frees the library itself.
    /// </summary>
    internal static class PotatoDriver
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// Turns a numeric interface id into a typed delegate; a zero pointer means the driver
        /// lacks that entry, so it throws here instead of failing at the call.
        /// </summary>
        private static T Function<T>(Query query, uint id) where T : class
        {
            IntPtr pointer = query(id);
            if (pointer == IntPtr.Zero)
                throw new InvalidOperationException("Драйвер не поддерживает необходимую функцию NVAPI.");
            return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }

        /// <summary>
        /// Converts a nonzero status into an exception carrying the driver's own text for that
        /// status; -137 also adds a hint to run as administrator.
        /// </summary>
        private static void Check(Query query, int status)
        {
            if (status == 0) return;
            // Holds the message text the driver writes back, with room for 64 characters.
            StringBuilder message = new StringBuilder(64);
            Function<ErrorMessage>(query, 0x6C2D048Cu)(status, message);
            throw new InvalidOperationException(message + " (NVAPI " + status + ")." + (status == -137 ? " Запустите приложение от имени администратора." : string.Empty));
        }

        /// <summary>
        /// Allocates a block of the given size, stores size OR 0x10000 in its first four bytes and
        /// optionally copies a null-terminated UTF-16 name into it. The caller owns the block and
        /// must free it with Marshal.FreeHGlobal, which each caller here does in a finally.
        /// </summary>
        private static IntPtr Buffer(int size, string name)
        {
            IntPtr item = Marshal.AllocHGlobal(size);
            // AllocHGlobal does not zero memory, so an all-zero array is copied over the block
            // first.
            Marshal.Copy(new byte[size], 0, item, size);
            Marshal.WriteInt32(item, size | 0x10000);
            if (name != null)
            {
                byte[] text = Encoding.Unicode.GetBytes(name + "\0");
                // The 12296-byte block takes the name at offset 8 and any other size at offset 4;
                // the 4116-byte profile block therefore gets it at 4.
                Marshal.Copy(text, 0, IntPtr.Add(item, size == 12296 ? 8 : 4), text.Length);
            }
            return item;
        }

        /// <summary>
        /// Each delegate below matches one entry point fetched through Function, and all of them
        /// use the Cdecl convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Query(uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Simple();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int ErrorMessage(int status, StringBuilder text);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateSession(out IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SessionCall(IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int SaveFile(IntPtr session, string path);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int FindApplication(IntPtr session, string name, out IntPtr profile, IntPtr app);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int FindProfile(IntPtr session, string name, out IntPtr profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateProfile(IntPtr session, IntPtr data, out IntPtr profile);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RestoreSetting(IntPtr session, IntPtr profile, uint id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int BufferCall(IntPtr session, IntPtr profile, IntPtr data);

        /// <summary>
        /// ids and values are parallel: values[i] is written for ids[i], so both arrays must keep
        /// their 21 entries in the same order. Restore reads only ids.
        /// </summary>
        private static readonly uint[] ids = { 0x738E8Fu, 0x84CD70u, 0x980880u, 0xABAB13u, 0xABAB22u, 0xCE2691u, 0xDD48FBu, 0xDD48FCu, 0xDD48FDu, 0xDD48FEu, 0xDD48FFu, 0xE73211u, 0x101E61A9u, 0x103BCCB5u, 0x10AFB768u, 0x10D48A85u, 0x10E41DF3u, 0x10E41DF5u, 0x10E41E01u, 0x10E41E06u, 0x20403F79u };
        private static readonly uint[] values = { 48u, 1u, 0u, 50u, 50u, 20u, 0u, 0u, 50u, 100u, 100u, 1u, 0u, 0u, 3u, 8u, 0u, 0u, 1u, 0u, 48u };

        /// <summary>
        /// Applies the preset when restore is false, or resets the same ids when it is true, and
        /// returns a status message; driver failures surface as InvalidOperationException. The
        /// backup is written before the profile lookup, so it exists even when restore returns
        /// early.
        /// </summary>
        public static string Change(bool restore)
        {
            // Throws before anything needs cleanup when the library cannot be loaded.
            IntPtr driver = LoadLibraryEx("nvapi64.dll", IntPtr.Zero, 0x800u);
            if (driver == IntPtr.Zero)
                throw new InvalidOperationException("Не найден 64-битный драйвер NVIDIA.");

            IntPtr session = IntPtr.Zero;
            Query query = null;
            // initialized records that the first call succeeded, so the finally block makes the
            // matching unload call only in that case.
            bool initialized = false;
            try
            {
                IntPtr pointer = GetProcAddress(driver, "nvapi_QueryInterface");
                if (pointer == IntPtr.Zero) throw new InvalidOperationException("Не найден интерфейс NVAPI.");
                query = (Query)Marshal.GetDelegateForFunctionPointer(pointer, typeof(Query));
                // The first call through the query must succeed before a session is created.
                Check(query, Function<Simple>(query, 0x0150E828u)());
                initialized = true;
                Check(query, Function<CreateSession>(query, 0x0694D52Eu)(out session));
                Check(query, Function<SessionCall>(query, 0x375DBD6Bu)(session));

                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleTix", "NvidiaBackups");
                Directory.CreateDirectory(folder);
                // The backup name carries local time to the millisecond, so two runs within one
                // second still write separate files.
                Check(query, Function<SaveFile>(query, 0x2BE25DF8u)(session, Path.Combine(folder, "before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt")));

                IntPtr profile;
                // One application block serves both the lookup and the later attach, and it is
                // freed once the profile is resolved.
                IntPtr app = Buffer(12296, "rob run.exe");
                try
                {
                    int found = Function<FindApplication>(query, 0xEEE566B2u)(session, "rob run.exe", out profile, app);
                    // A -166 status from the application lookup is not an error here; it leads to
                    // a lookup by profile name instead. Any other nonzero status throws.
                    if (found != 0 && found != -166) Check(query, found);
                    if (found == -166)
                    {
                        int named = Function<FindProfile>(query, 0x7E4A9A0Bu)(session, "ROB RUN", out profile);
                        // A -163 status means no profile by that name exists. Applying creates
                        // one, while restoring returns early with nothing to reset.
                        if (named != 0 && named != -163) Check(query, named);
                        if (named == -163)
                        {
                            if (restore) return "Профиль ROB RUN отсутствует. Сбрасывать нечего.";
                            IntPtr data = Buffer(4116, "ROB RUN");
                            try { Check(query, Function<CreateProfile>(query, 0xCC176068u)(session, data, out profile)); }
                            finally { Marshal.FreeHGlobal(data); }
                        }
                        // When applying, the executable is attached to the named profile that was
                        // found or created. If the application lookup already succeeded, this
                        // branch is skipped.
                        if (!restore) Check(query, Function<BufferCall>(query, 0x4347A9DEu)(session, profile, app));
                    }
                }
                finally { Marshal.FreeHGlobal(app); }

                // Ids rejected with -160 are collected rather than aborting, so one unknown
                // setting does not stop the rest.
                List<string> unsupported = new List<string>();
                int changed = 0;
                for (int i = 0; i < ids.Length; i++)
                {
                    if (restore)
                    {
                        int status = Function<RestoreSetting>(query, 0x53F0381Eu)(session, profile, ids[i]);
                        if (status == -160) unsupported.Add("0x" + ids[i].ToString("X8"));
                        else { Check(query, status); changed++; }
                    }
                    else
                    {
                        // Each setting block is 12320 bytes, with the id at offset 4100 and the
                        // value at 8220. The checked casts would throw on a uint above
                        // int.MaxValue, and none of the listed ids or values reach it.
                        IntPtr setting = Buffer(12320, null);
                        try
                        {
                            Marshal.WriteInt32(setting, 4100, checked((int)ids[i]));
                            Marshal.WriteInt32(setting, 8220, checked((int)values[i]));
                            int status = Function<BufferCall>(query, 0x577DD202u)(session, profile, setting);
                            if (status == -160) unsupported.Add("0x" + ids[i].ToString("X8"));
                            else { Check(query, status); changed++; }
                        }
                        finally { Marshal.FreeHGlobal(setting); }
                    }
                }
                // If every id came back -160, nothing is saved and the message lists them as
                // eight-digit hex, such as 0x00738E8F.
                if (changed == 0) return "Изменения не сохранены: драйвер не нашёл параметры пресета. ID: " + string.Join(", ", unsupported.ToArray());
                // Otherwise the session is saved before the summary is returned, for example 19 of
                // 21 when two ids were rejected.
                Check(query, Function<SessionCall>(query, 0xFCBC7E14u)(session));

                return (restore ? "Сброшено параметров ROB RUN: " : "Применено параметров ROB RUN: ") + changed + " из " + ids.Length + ". Перезапустите игру.";
            }
            finally
            {
                // Cleanup runs in reverse order: session release, then the unload call if
                // initialized is set, then FreeLibrary. Nested finally blocks make each step run
                // even if the one before it throws.
                try { if (session != IntPtr.Zero) Function<SessionCall>(query, 0xDAD9CFF8u)(session); }
                finally { try { if (initialized) Function<Simple>(query, 0xD22BDD7Eu)(); } finally { FreeLibrary(driver); } }
            }
        }
    }

    /// <summary>
    /// Rounded banner showing the time left on the current license; a one-second timer only
    /// invalidates the control, and painting recomputes everything.
    /// </summary>
    internal sealed class SubscriptionBanner : Control
    {
        private readonly Timer timer = new Timer { Interval = 1000 };

        public SubscriptionBanner()
        {
            // Double-buffered user painting avoids flicker on the repaint every second, and
            // ResizeRedraw repaints when the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleName = "Срок подписки";
            timer.Tick += delegate { Invalidate(); };
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            GradientTheme.PaintSurface(this, e);
            // Below 32 pixels in either dimension, only the themed surface is drawn.
            if (Width < 32 || Height < 32) return;
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF bounds = new RectangleF(1f, 1f, Width - 3f, Height - 3f);
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            using (System.Drawing.Drawing2D.LinearGradientBrush fill = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, Color.FromArgb(18, 35, 64), Color.FromArgb(10, 65, 82), 25f))
            using (Pen border = new Pen(Color.FromArgb(49, 104, 139)))
            {
                // Four 16-pixel arcs, one per corner, form a rounded rectangle with an 8-pixel
                // corner radius.
                path.AddArc(bounds.Left, bounds.Top, 16, 16, 180, 90);
                path.AddArc(bounds.Right - 16, bounds.Top, 16, 16, 270, 90);
                path.AddArc(bounds.Right - 16, bounds.Bottom - 16, 16, 16, 0, 90);
                path.AddArc(bounds.Left, bounds.Bottom - 16, 16, 16, 90, 90);
                path.CloseFigure();
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }
            using (Pen accent = new Pen(Color.FromArgb(115, 219, 250), 2f))
            {
                // A circle centred at (31,40), since 18+13 = 31 and 27+13 = 40, with two hands
                // from that centre forms a clock glyph.
                graphics.DrawEllipse(accent, 18, 27, 26, 26);
                graphics.DrawLine(accent, 31, 40, 31, 32);
                graphics.DrawLine(accent, 31, 40, 38, 44);
            }
            // This text is shown when Licensing.Current is null.
            string value = "Не активирована";
            if (Licensing.Current != null)
            {
                // expiresAt is parsed on every repaint, and a past expiry is clamped so the
                // display stops at zero. Days counts whole days, so 1.5 days left shows as 1 д.
                // 12:00:00.
                TimeSpan remaining = DateTimeOffset.Parse(Licensing.Current.expiresAt) - DateTimeOffset.UtcNow;
                if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                value = string.Format("{0} д. {1:00}:{2:00}:{3:00}", remaining.Days, remaining.Hours, remaining.Minutes, remaining.Seconds);
            }
            // Both fonts are created and disposed on each paint.
            using (Font label = AppTypography.Create(10f, true))
            using (Font mono = AppTypography.Create(18f, true))
            {
                // Both lines start at x=58, right of the icon, and leave 14 pixels at the right;
                // EndEllipsis trims text that does not fit.
                TextRenderer.DrawText(graphics, "До окончания подписки", label, new Rectangle(58, 10, Width - 72, 24), Color.FromArgb(190, 211, 220), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(graphics, value, mono, new Rectangle(58, 34, Width - 72, 34), Color.FromArgb(115, 219, 250), TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Plain record of three strings, algorithm, payload and signature; nothing here checks them.
    /// </summary>
    internal sealed class LicenseEnvelope
    {
        public string algorithm { get; set; }
        public string payload { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// Plain record of license fields; the timestamps are held as strings and are left for callers
    /// to parse.
    /// </summary>
    internal sealed class LicensePayload
    {
        public int version { get; set; }
        public string product { get; set; }
        public string machineId { get; set; }
        public string activatedAt { get; set; }
        public string expiresAt { get; set; }
    }
}
