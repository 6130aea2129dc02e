/*
 * Says how an update was started and is passed to IUpdateService.StartUpdate; UNKNOWN is the
 * default value 0.
 */
namespace Melsatia.Update
{
    public enum UpdateType
    {
        UNKNOWN,
        MANUAL,
        AUTO
    }
}
