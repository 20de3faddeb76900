/*
 * Named integer codes for kinds of form. Values 0 to 12 run in sequence, and a separate block
 * starts at 100.
 */
namespace QuaviLix.WordPressPlugins
{
    enum FormType
    {
        Dashboard = 0,
        AppointmentBook = 1,
        Main = 2,
        MiniCampaignBO = 3,
        Preview = 4,
        MobileExpress = 5,
        QuickViewForm = 6,
        QuickCreate = 7,
        Dialog = 8,
        TaskFlowForm = 9,
        InteractionCentricDashboard = 10,
        Card = 11,
        MainInteractiveexperience = 12,
        Other = 100,
        MainBackup = 101,
        AppointmentBookBackup = 102,
        PowerBIDashboard = 103
    }
}
