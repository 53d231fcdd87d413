/*
 * Builds Linux ioctl request codes for read-only and write-only transfers by packing direction,
 * type, number and argument size with the shared shift constants.
 */
namespace brivezo.video
{
    // 辅助方法
    public partial class v4l2
    {
        private static int _IOR(int type, int nr, int size)
        {
            return (IOC_READ << IOC_DIRSHIFT) | (type << IOC_TYPESHIFT) | (nr << IOC_NRSHIFT) | (size << IOC_SIZESHIFT);
        }
                
        private static int _IOW(int type, int nr, int size)
        {
            return (IOC_WRITE << IOC_DIRSHIFT) | (type << IOC_TYPESHIFT) | (nr << IOC_NRSHIFT) | (size << IOC_SIZESHIFT);
        }
    }
}
