/*
 * Two one-member enums that give names to 0 and 1.
 */
namespace Lanrora.BaseClassLibrary.Shims
{
    public enum HRESULT
    {
        S_OK = 0
    }

    public enum ErrorCodes
    {
        ONE_ELEMENT = 1
    }
}
