/*
 * Form type values with explicit numbers; these run 0–12 and then jump to 100–103.
 */
namespace QuaviLix.WordPressPlugins {
	internal enum FormType {
		Dashboard =						0,
		AppointmentBook =				1,
		Main =							2,
		MiniCampaignBO =				3,
		Preview =						4,
		MobileExpress =					5,
		QuickViewForm =					6,
		QuickCreate =					7,
		Dialog =						8,
		TaskFlowForm =					9,
		InteractionCentricDashboard =	10,
		Card =							11,
		MainInteractiveexperience =		12,
		/// <summary>
		/// No members exist between 12 and 100.
		/// </summary>
		Other =							100,
		MainBackup =					101,
		AppointmentBookBackup =			102,
		PowerBIDashboard =				103,
	}
}
