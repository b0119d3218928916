/*
 * Three application variants, each pinned to a fixed integer value.
 */
namespace Brimerel.MIP.Platform.Domain
{
    public enum ApplicationVersion
    {
        Create = 0,
        Qualifier = 1,
        Dde = 2
    }
}
