/*
 * Implements IGetReminders, which declares no members, so this class has none.
 */
using Local.Interface;

namespace Local.Implement
{
    public class GetReminders : IGetReminders
    {
    }
}
