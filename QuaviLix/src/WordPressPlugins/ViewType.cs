/*
 * View kinds, with System numbered 1 and User numbered 2.
 */
namespace QuaviLix.WordPressPlugins {
	internal enum ViewType {
		System = 1,
		User = 2
	}
}
