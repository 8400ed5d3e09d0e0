/*
 * Writes a Windows shell link (.lnk) in managed code, as the Shell Link Binary File Format
 * [MS-SHLLINK] lays it out: the header, a LinkInfo that holds the target (a local path, or a
 * \\server\share path as a network link), then the Unicode strings that are given.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FenreLix
{
    public static class Shortcut
    {
        private static readonly Guid _linkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public static void Create(string fileName, string targetPath, string arguments, string workingDirectory, string description, string hotkey, string iconPath)
        {
            // HasLinkInfo | IsUnicode, then HasName, HasWorkingDir, HasArguments and HasIconLocation where given
            int linkFlags = 0x02 | 0x80;
            if (!String.IsNullOrEmpty(description)) linkFlags |= 0x04;
            if (!String.IsNullOrEmpty(workingDirectory)) linkFlags |= 0x10;
            if (!String.IsNullOrEmpty(arguments)) linkFlags |= 0x20;
            if (!String.IsNullOrEmpty(iconPath)) linkFlags |= 0x40;

            using (BinaryWriter bw = new BinaryWriter(File.Create(fileName)))
            {
                bw.Write(0x4C);
                bw.Write(_linkClsid.ToByteArray());
                bw.Write(linkFlags);
                bw.Write(0); //FileAttributes
                bw.Write(new byte[24]); //CreationTime, AccessTime, WriteTime
                bw.Write(0); //FileSize
                bw.Write(0); //IconIndex
                bw.Write(1); //ShowCommand: SW_SHOWNORMAL
                bw.Write(getHotKey(hotkey));
                bw.Write(new byte[10]); //Reserved

                writeLinkInfo(bw, targetPath);

                writeString(bw, description);
                writeString(bw, workingDirectory);
                writeString(bw, arguments);
                writeString(bw, iconPath);

                bw.Write(0); //TerminalBlock
            }
        }

        private static void writeLinkInfo(BinaryWriter bw, string targetPath)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter data = new BinaryWriter(ms);
            int linkInfoFlags, volumeIdOffset = 0, localBasePathOffset = 0, networkLinkOffset = 0;
            string suffix = String.Empty;

            if (targetPath.StartsWith(@"\\"))
            {
                // \\server\share goes into the CommonNetworkRelativeLink, the rest into the CommonPathSuffix
                int shareEnd = targetPath.IndexOf('\\', targetPath.IndexOf('\\', 2) + 1);
                string netName = shareEnd < 0 ? targetPath : targetPath.Substring(0, shareEnd);
                suffix = shareEnd < 0 ? String.Empty : targetPath.Substring(shareEnd + 1);

                linkInfoFlags = 2;
                networkLinkOffset = 0x1C;
                byte[] name = ansi(netName);
                data.Write(0x14 + name.Length);
                data.Write(0); //CommonNetworkRelativeLinkFlags
                data.Write(0x14); //NetNameOffset
                data.Write(0); //DeviceNameOffset
                data.Write(0); //NetworkProviderType
                data.Write(name);
            }
            else
            {
                linkInfoFlags = 1;
                volumeIdOffset = 0x1C;
                data.Write(0x11); //VolumeIDSize
                data.Write(3); //DriveType: DRIVE_FIXED
                data.Write(0); //DriveSerialNumber
                data.Write(0x10); //VolumeLabelOffset
                data.Write((byte)0);
                localBasePathOffset = 0x1C + (int)ms.Length;
                data.Write(ansi(targetPath));
            }

            int suffixOffset = 0x1C + (int)ms.Length;
            data.Write(ansi(suffix));

            bw.Write(0x1C + (int)ms.Length);
            bw.Write(0x1C);
            bw.Write(linkInfoFlags);
            bw.Write(volumeIdOffset);
            bw.Write(localBasePathOffset);
            bw.Write(networkLinkOffset);
            bw.Write(suffixOffset);
            bw.Write(ms.ToArray());
        }

        private static byte[] ansi(string value)
        {
            return Encoding.Default.GetBytes(value + "\0");
        }

        private static void writeString(BinaryWriter bw, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                bw.Write((ushort)value.Length);
                bw.Write(Encoding.Unicode.GetBytes(value));
            }
        }

        private static short getHotKey(string hotkey)
        {
            // "Ctrl+Alt+F": the virtual key code in the low byte, HOTKEYF_SHIFT (1), HOTKEYF_CONTROL (2)
            // and HOTKEYF_ALT (4) in the high byte
            int value = 0;
            if (!String.IsNullOrEmpty(hotkey))
            {
                foreach (string part in hotkey.Split('+'))
                {
                    switch (part.Trim().ToLower())
                    {
                        case "shift":
                            value |= 0x100;
                            break;
                        case "ctrl":
                            value |= 0x200;
                            break;
                        case "alt":
                            value |= 0x400;
                            break;
                        default:
                            value |= (int)(Keys)Enum.Parse(typeof(Keys), part.Trim(), true);
                            break;
                    }
                }
            }
            return (short)value;
        }
    }
}
