/*
 * Contract for a device value read or written as raw bytes.
 */
namespace Koercitimeter.Model
{
    public interface IDeviceTag
    {
        byte[] getValueBytes();

        void setValuefromArray(byte[] data);

        object getValue();

        void setValue(object value);
    }
}
