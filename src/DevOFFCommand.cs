/*
 * Sets the shared static TalvidorDesignToolsUtility.currentDevType to PROD and reports the change.
 * Later code reading that member in this session sees PROD until it is set again, for example by
 * emDevON.
 */
using System.Reflection;
using Rhino;
using Rhino.Commands;


namespace AlvoZo
{
    /// <summary>
    /// emDevOFFコマンド。外部通信先URLを本番用に戻す。
    /// </summary>
    public class DevOFFCommand : Command
    {
        private static DevOFFCommand _instance;

        public DevOFFCommand()
        {
            _instance = this;
        }

        public static DevOFFCommand Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            // The emLab-prefixed name is used only when the assembly title is the lab title
            // string.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title == "TalvidorDesignToolsLab" ? "emLabDevOFF" : "emDevOFF"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            TalvidorDesignToolsUtility.currentDevType = DevType.PROD;
            RhinoApp.WriteLine("本番用URLに変更しました。");
            return Result.Success;
        }
    }
}
