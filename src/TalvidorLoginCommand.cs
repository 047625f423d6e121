using System.Diagnostics;
using System.Reflection;
using Rhino;
using Rhino.Commands;

namespace AlvoZo
{
    public class TalvidorLoginCommand : Command
    {
        static TalvidorLoginCommand _instance;
        public TalvidorLoginCommand()
        {
            // Instance keeps whichever object was constructed last.
            _instance = this;
            
        }

        /// <summary>The only instance of the TalvidorLoginCommand command.</summary>
        public static TalvidorLoginCommand Instance => _instance;

        public override string EnglishName
        {
            get
            {
                // This throws if the assembly has no AssemblyTitle attribute, because
                // GetCustomAttribute then returns null.
                string assemblyTitle = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;

                // The title is compared exactly, so only an assembly titled
                // "TalvidorDesignToolsLab" gets "emLabLoginPage"; any other title falls back to
                // "emLoginPage". Both differ from emLogin, which TalvidorOAuthLoginCommand holds.
                return assemblyTitle == "TalvidorDesignToolsLab" ? "emLabLoginPage" : "emLoginPage";
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Open the login URL in the default web browser
            string loginUrl = "https://my.design-portal.example/login/?redirect_path=%2Flogincompleted%2F";
            // On .NET Framework, Process.Start with a URL goes through the shell, which opens the
            // default browser.
            Process.Start(loginUrl);

            return Result.Success;
        }
    }
}
