/*
 * Entry point that accepts only "--ticket <path>" and returns Apply's result for the full path;
 * any exception is shown in a message box and gives exit code 1.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    static class Updater
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 2 || args[0] != "--ticket")
                    throw new ArgumentException("请通过打盘助手的检查更新入口启动");
                return AssistantUpdateInstaller.Apply(Path.GetFullPath(args[1]));
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "打盘助手更新未完成", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 1;
            }
        }
    }
}
