/*
 * Defines Risk with three levels and FT with six named members.
 */
namespace Calnetro
{
    public enum Risk { Safe, Careful, DontTouch }
    public enum FT { U8, I8, U16, I16, U32, Blob }
}
