/*
 * Sets the shared static TalvidorDesignToolsUtility.currentDevType to DEV and reports the change.
 * Later code reading that member in this session sees DEV until it is set again, for example by
 * emDevOFF.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;


namespace AlvoZo
{
    /// <summary>
    /// emDevONコマンド。外部通信先URLを開発用に切り替える。
    /// </summary>
    public class DevOnCommand : Command
    {
        private static DevOnCommand _instance;

        public DevOnCommand()
        {
            _instance = this;
        }

        public static DevOnCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            // The emLab-prefixed name is used only when the assembly title is the lab title
            // string.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab" ? "emLabDevON" : "emDevON"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            TalvidorDesignToolsUtility.currentDevType = DevType.DEV;
            RhinoApp.WriteLine("開発用URLに変更しました。");
            return Result.Success;
        }
    }
}
