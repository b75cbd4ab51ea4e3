/*
 * Declares an empty internal class with no members in the activities namespace.
 */
namespace HarePoint.Activities
{
    internal class resfinder
    {
    }
}
