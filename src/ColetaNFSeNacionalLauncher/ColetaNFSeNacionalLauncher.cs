/*
 * Starts a bundled Python desktop script with the windowless interpreter from the virtual
 * environment next to this executable, then exits without waiting. It returns 1 after showing a
 * dialog if either file is missing or the start fails, and 0 once the process has launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class ColetaNFSeNacionalLauncher
{
    [STAThread]
    private static int Main()
    {
        // GetDirectoryName returns null for a root path, so the app domain base directory serves
        // as a fallback.
        string applicationDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            ?? AppDomain.CurrentDomain.BaseDirectory;

        string pythonPath = Path.Combine(applicationDirectory, ".venv", "Scripts", "pythonw.exe");
        string scriptPath = Path.Combine(applicationDirectory, "nfse_desktop_app.py");

        if (!File.Exists(pythonPath) || !File.Exists(scriptPath))
        {
            MessageBox.Show(
                "Não encontrei os componentes locais do Coleta NFS-e Nacional. Reinstale o aplicativo pela versão mais recente.",
                "Coleta NFS-e Nacional",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return 1;
        }

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = pythonPath;
            // The quotes keep a script path that contains spaces as one argument.
            startInfo.Arguments = "\"" + scriptPath + "\"";
            startInfo.WorkingDirectory = applicationDirectory;
            // CreateNoWindow only takes effect when the shell is not used.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            Process.Start(startInfo);
            // The script's own exit status is never observed.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não consegui abrir o Coleta NFS-e Nacional.\n\n" + ex.Message,
                "Coleta NFS-e Nacional",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
