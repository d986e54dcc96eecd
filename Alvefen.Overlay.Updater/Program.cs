using Alvefen.Overlay.UpdateCore;

// The overlay's update helper: 'Alvefen.Overlay.Updater --install-update <instruction>'.
// The exit code is the installer's: 0 healthy, 1 failed (rolled back), 2 instruction refused.
if (args is not ["--install-update", var instructionPath])
{
    Console.Error.WriteLine("usage: Alvefen.Overlay.Updater --install-update <instruction>");
    return 2;
}

// Log under the data root the instruction lies in (the edition's own folder).
try
{
    UpdatePaths.DataRoot = UpdatePaths.DataRootOfInstruction(instructionPath) ?? UpdatePaths.DataRoot;
}
catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { } // RunAsync refuses it

return await new UpdateInstaller().RunAsync(instructionPath);
