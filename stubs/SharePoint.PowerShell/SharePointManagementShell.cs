// Stand-in for SharePoint's Management Shell (not SharePoint): a PowerShell console whose session
// holds every [Cmdlet] class of the given assemblies and of this one, public or internal, as
// SharePoint's own registration does.
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace Microsoft.SharePoint.PowerShell
{
    public static class SharePointManagementShell
    {
        /// <summary>The default session state plus each [Cmdlet] class as "Verb-Noun".</summary>
        public static InitialSessionState CreateSessionState(params Assembly[] cmdletAssemblies)
        {
            InitialSessionState iss = InitialSessionState.CreateDefault2();
            foreach (Type type in cmdletAssemblies.Append(typeof(SharePointManagementShell).Assembly).Distinct().SelectMany(a => a.GetTypes()))
            {
                CmdletAttribute cmdlet = type.GetCustomAttribute<CmdletAttribute>();
                if (cmdlet != null)
                    iss.Commands.Add(new SessionStateCmdletEntry(cmdlet.VerbName + "-" + cmdlet.NounName, type, null));
            }
            return iss;
        }

        /// <summary>Runs the console as pwsh does (-Command, -File, or interactive); returns its exit code.</summary>
        public static int Start(string[] args, params Assembly[] cmdletAssemblies)
            => Microsoft.PowerShell.ConsoleShell.Start(CreateSessionState(cmdletAssemblies),
                "SharePoint 2013 Management Shell (stand-in, not SharePoint)",
                "Usage: SharePoint.Shell [-NoProfile] [-Command \"...\" | -File script.ps1 [args]] (pwsh's options); none: interactive.", args);
    }
}
