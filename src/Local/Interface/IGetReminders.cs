/*
 * Marker interface with no members, implemented by GetReminders.
 */
namespace Local.Interface
{
    public interface IGetReminders
    {
    }
}
