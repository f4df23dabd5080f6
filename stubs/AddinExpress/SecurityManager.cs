// Stand-in for Add-in Express's Outlook Security Manager (AddinExpress.Outlook.SecurityManager): the
// switch that turns Outlook's object model security warnings off. There are no such warnings here.
namespace AddinExpress.Outlook;

public class SecurityManager
{
    public bool DisableOOMWarnings { get; set; }
}
