/*
 * Byte-backed iris position codes; None is zero, and BothIris's value 3 equals LeftIris |
 * RightIris.
 */
namespace pelviVan
{
    public enum BiometricPosition : byte
    {
        None = 0,
        LeftIris = 1,
        RightIris = 2,
        BothIris = 3,
    }
}
