/*
 * Composite format templates whose {0} and {1} slots take the values passed alongside them; for
 * example, MissingParameter with "Username" reads "Username must be specified".
 */
using System;

namespace QuaviLix.WordPressPlugins
{
	internal static class Messages
	{

		internal static String MissingParameter = @"{0} must be specified";
		internal static String LoginNotFound = @"Login {0} not found";
		internal static String LoginInactive = @"Login {0} is inactive";
		internal static String LoginDisabled = @"Login {0} is disabled";
		/// <summary>
		/// The templates that carry a correlation id expect two values, in the order shown.
		/// </summary>
		internal static String InvalidRequestVersion = @"Invalid request version {0}, correlation id {1}";
		internal static String InvalidRequest = @"Invalid request {0}, correlation id {1}";
		internal static String UnexpectedError = @"Unexpected error, correlation id {0}. Inner exception: {1}";
		internal static String LoginBlocked = @"Login {0} is blocked. Reason: {1}";
		internal static String RecordNotFound = @"{0} not found";
		internal static String SiteNotConnected = @"Unknown site {0}, correlation id {1}";
		internal static String InvalidPermissions = @"No permissions to execute a function {0}, correlation id {1} ";

	}
}
