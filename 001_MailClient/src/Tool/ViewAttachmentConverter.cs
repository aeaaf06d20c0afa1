/*
 * A WPF value converter that turns a file name into the Windows shell icon for its file type.
 * Convert asks IconReader for a large icon; IconReader calls SHGetFileInfo through Shell32, clones
 * the native icon into a managed Icon and frees the native handle through User32. Convert then
 * builds a BitmapSource from that clone and disposes it. Any failure falls back to a fixed image
 * path, and ConvertBack is not supported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MailClient.Tool
{
    /// <summary>
    /// Convert file name to icon of system
    /// </summary>
    public class ViewAttachmentConverter : IValueConverter
    {
        private static readonly Dictionary<string, ImageSource> _smallIconCache = new Dictionary<string, ImageSource>();
        private static readonly Dictionary<string, ImageSource> _largeIconCache = new Dictionary<string, ImageSource>();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object o;
            if (value != null)
            {
                // Because the shell is asked with SHGFI_USEFILEATTRIBUTES, the named file need not
                // exist; the icon is picked from the name's extension.
                try
                {
                    //try get system icon by file type
                    using (System.Drawing.Icon icon = FindIconForFilename(value.ToString(), true))
                        o = Imaging.CreateBitmapSourceFromHIcon(
                      icon.Handle,
                      Int32Rect.Empty,
                      BitmapSizeOptions.FromEmptyOptions());
                }
                catch (Exception e)
                {
                    // if can not find the icon ,use default icon
                    o = "/Image/right/ic_pdf.png";
                }
               
            }
            else
            {
                // Null gives an empty string, not the fallback image.
                return "";
            }
            // Returned as object, so the target receives a BitmapSource on success and a string
            // path after any failure.
            return o;
        }

        public static System.Drawing.Icon FindIconForFilename(string fileName, bool large)
        {
            string extension = Path.GetExtension(fileName);
            if (extension == null)
                return null;

            return IconReader.GetFileIcon(fileName, large ? IconReader.IconSize.Large : IconReader.IconSize.Small, false);
        }
    
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static class IconReader
        {
            public enum IconSize
            {
                Large,
                Small
            }

            public static Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
            {
                Shell32.Shfileinfo shfi = new Shell32.Shfileinfo();
                // The flag values are distinct bits, so adding them acts as a bitwise OR;
                // ShgfiLargeicon is zero, so large is what the shell returns unless the small flag
                // is added.
                uint flags = Shell32.ShgfiIcon | Shell32.ShgfiUsefileattributes;
                if (linkOverlay) flags += Shell32.ShgfiLinkoverlay;

                /* Check the size specified for return. */
                if (IconSize.Small == size)
                    flags += Shell32.ShgfiSmallicon;
                else
                    flags += Shell32.ShgfiLargeicon;

                // The return value is not checked; if the call fails, hIcon stays zero,
                // Icon.FromHandle throws, and Convert shows the fallback image.
                Shell32.SHGetFileInfo(name,
                    Shell32.FileAttributeNormal,
                    ref shfi,
                    (uint)Marshal.SizeOf(shfi),
                    flags);

                // Get a managed copy of the icon
                Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();

                // Free memory for icon handle
                User32.DestroyIcon(shfi.hIcon);

                // The caller owns this clone and must dispose it; the shell's own handle was
                // released just above with DestroyIcon.
                return icon;
            }
        }

        // Call unmanaged methods
        private static class Shell32
        {
            private const int MaxPath = 260;
            [DllImport("Shell32.dll")]
            public static extern IntPtr SHGetFileInfo(
                string pszPath,
                uint dwFileAttributes,
                ref Shfileinfo psfi,
                uint cbFileInfo,
                uint uFlags
                );

            /// <summary>
            /// Display name of system icon and so on
            /// </summary>
            public struct Shfileinfo
            {
                /// <summary>
                /// Fields mirror the native SHFILEINFO in order and size, including the fixed 260-
                /// and 80-character buffers, because Marshal.SizeOf of this struct is passed as the
                /// buffer size the shell writes into.
                /// </summary>
                private const int Namesize = 80;
                public readonly IntPtr hIcon;
                private readonly int iIcon;
                private readonly uint dwAttributes;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxPath)]
                private readonly string szDisplayName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Namesize)]
                private readonly string szTypeName;
            }
            /// <summary>
            /// Win32 SHGFI_* and FILE_ATTRIBUTE_NORMAL values handed to SHGetFileInfo.
            /// </summary>
            public const uint ShgfiIcon = 0x100;
            public const uint ShgfiLinkoverlay = 0x8000;
            public const uint ShgfiLargeicon = 0x0;
            public const uint ShgfiSmallicon = 0x1;
            public const uint ShgfiUsefileattributes = 0x10;
            public const uint FileAttributeNormal = 0x00000080;
        }

        /// <summary>
        /// Destroys an available icon handle
        /// </summary>
        private static class User32
        {
            [DllImport("User32.dll")]
            public static extern int DestroyIcon(IntPtr hIcon);
        }
    }
}
