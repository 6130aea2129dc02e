/*
 * This tag type chooses a download manager; isEquals compares kinds, not state.
 */
namespace Melsatia.Update
{
    public interface IFetchType
    {
        bool isEquals(IFetchType type);
    }
}
