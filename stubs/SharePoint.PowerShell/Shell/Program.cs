// Stand-in for SharePoint's Management Shell (not SharePoint): the console with the project's cmdlets.
using System.Reflection;
using Microsoft.SharePoint.PowerShell;

return SharePointManagementShell.Start(args, Assembly.Load("GraspServiceApplication"));
