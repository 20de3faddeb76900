/*
 * Two view kinds; User takes the value 2 implicitly, following System.
 */
namespace QuaviLix.WordPressPlugins
{
    enum ViewType
    {
        System = 1,
        User
    }
}
