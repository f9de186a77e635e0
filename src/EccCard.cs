/*
 * Holds what is known about one GPU for ECC handling: PCI location, ids, paths, VRAM size and mode
 * fields. Int fields starting at -1 mean unknown, shown as "?" by ModeText. When Supported is
 * false, IsOn falls back to guessing from VRAM size.
 */
namespace Calnetro
{
    public class EccCard
    {
        public int Bus;
        public int Dev;
        public int Fn;
        public int DevId;
        public int CmError;
        public string RegPath;
        public string InstanceId;
        public long VramBytes;
        public bool Supported;
        public string Note;
        public int AdlIndex = -1;
        public string Name = "";
        public string DriverName = "";
        public int DefaultMode = -1;
        public int CurrentMode = -1;
        public int DesiredMode = -1;
        public int Sec = -1;
        public int Ded = -1;

        public static string ModeText(int m) { return m < 0 ? "?" : (m == Ecc.OFF ? "OFF" : "ON"); }

        /// <summary>
        /// True only when both modes are known and differ in on/off sense; for example, desired 1
        /// and current 0 gives true, while desired 2 and current 1 gives false.
        /// </summary>
        public bool Pending { get { return Supported && DesiredMode >= 0 && CurrentMode >= 0 && (DesiredMode > 0) != (CurrentMode > 0); } }
        public bool IsOn { get { if (Supported) return CurrentMode > 0; var v = SizeSaysOn; return v.HasValue && v.Value; } }
        public bool? SizeSaysOn
        {
            get
            {
                // For example, 32 GB gives false and 30 GB gives true; sizes outside both ranges
                // give null.
                double g = VramGB;
                if (g > 31.5 && g < 33) return false;
                if (g > 29.5 && g <= 31.5) return true;
                return null;
            }
        }
        public string Pci { get { return string.Format("{0:X2}:{1:X2}.{2}", Bus, Dev, Fn); } }
        public double VramGB { get { return VramBytes / 1024.0 / 1024.0 / 1024.0; } }
        public string Model { get { return Ecc.ModelOf(DevId, Name); } }
    }
}
