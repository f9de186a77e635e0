/*
 * Declares the files a boot stick must hold and a disk record used for listing candidate disks.
 * UsbPayload maps each relative path to the lower-case SHA-256 hash its file must match; both
 * grub.cfg copies share one hash. UsbDisk holds a disk's number, size, name, drive letters and
 * boot/system flags, and formats them as one display line.
 */
using System.Collections.Generic;

namespace Calnetro
{
    // The files written to the stick, each with the SHA-256 it must have.
    public static class UsbPayload
    {
        public const string Kernel = "Ubuntu 6.8.0-155-generic (signed), shim 15.8 + GRUB 2.12 (signed)";

        // relative path on the stick -> SHA-256 (lower case hex)
        public static readonly Dictionary<string, string> Files = new Dictionary<string, string> {
            { ".disk\\info",        "32e45f8215a1240bde9a9eb07c363b84298c438dd4e34112db7ab144a40940b7" },
            { "EFI\\BOOT\\BOOTX64.EFI", "6fe6e1bcbe6cf6baec8e056d40361ca1aa715cc04ddcc2855351de060b84350b" },
            { "EFI\\BOOT\\grub.cfg", "60c2312ea2065df06f31df347f8f896922fa38b829df204c25b21bbc64b37996" },
            { "EFI\\BOOT\\grubx64.efi", "52b8b3503d3efabfac8793f07e1db5d22c51d90ebb5b6319962fab5d02f49956" },
            { "EFI\\BOOT\\mmx64.efi", "d2fa8e52fddc99dad94a0009fee23cb2478c28373b777d50b2f784eb4e96f88e" },
            { "boot\\grub\\grub.cfg", "60c2312ea2065df06f31df347f8f896922fa38b829df204c25b21bbc64b37996" },
            { "boot\\initrd.img",   "acf9b0ccbaaf56d3b18b1d97345bc02f5b3c8fad635e2c7a5493d2c51f2a46c7" },
            { "boot\\vmlinuz",      "83c9ad01c3198d234cdf451e416bb10f969c369b04855be1b5bcf9133b0c13cd" },
            { "calnetro\\README.txt","f93c466dc2228c4eb0250800ada11a7e20dcadba59a202fe1141275e8eaa1e29" }
        };
    }

    public class UsbDisk
    {
        public int Number;
        public long Size;
        public string Name = "";
        /// <summary>
        /// Defaults to empty rather than null, so the Length check in ToString is safe for a disk
        /// with no letters.
        /// </summary>
        public string Letters = "";
        public bool IsBoot;
        public bool IsSystem;
        public override string ToString()
        {
            // Size is divided by 1e9, so it is in bytes: Size 15500000000 with Letters "E:" gives
            // "15.5 GB  ·  E:".
            return string.Format("Disk {0}  ·  {1}  ·  {2:0.0} GB{3}", Number, Name, Size / 1e9, Letters.Length > 0 ? "  ·  " + Letters : "");
        }
    }
}
