/*
 * Holds a single device created at construction and returns that same instance on every call.
 */
using Koercitimeter.Common;

namespace Koercitimeter.Model
{
    public class CModel
    {
        private CDevice _activeDevice;

        public CModel()
        {
            _activeDevice = new CDevice();
        }

        public CDevice getActiveDevice()
        {
            return _activeDevice;
        }
    }
}
