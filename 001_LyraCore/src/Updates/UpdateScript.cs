namespace Lyra.Core.Updates;

/// <summary>
/// Builds the PowerShell script that – after Lyra has quit – puts the downloaded file in place and
/// starts the new version again.
/// </summary>
/// <remarks>
/// Lyra.exe cannot replace itself while running; the script waits at most 60 seconds for the old
/// process to be gone. If the move fails, the script moves the old copy back into place and
/// writes why into the error file.
/// </remarks>
public static class UpdateScript
{
    /// <param name="newExe">The downloaded file.</param>
    /// <param name="targetExe">The Lyra.exe to be replaced.</param>
    public static string Build(int processId, string newExe, string targetExe, string errorFile, string logFile) => $$"""
        $ErrorActionPreference = 'Stop'
        $pidToWait = {{processId}}
        $newExe = {{Quote(newExe)}}
        $target = {{Quote(targetExe)}}
        $backup = $target + '.old'
        $errorFile = {{Quote(errorFile)}}
        $log = {{Quote(logFile)}}
        function Write-Log($m) { Add-Content -Path $log -Value ((Get-Date).ToString('s') + ' ' + $m) }
        Write-Log "Update started. Waiting for process $pidToWait."
        $deadline = (Get-Date).AddSeconds(60)
        while ((Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) -and ((Get-Date) -lt $deadline)) { Start-Sleep -Milliseconds 250 }
        try {
            if (Test-Path $backup) { Remove-Item $backup -Force }
            if (Test-Path $target) { Move-Item $target $backup -Force }
            Move-Item $newExe $target -Force
            Write-Log 'New version in place.'
            Start-Process -FilePath $target
        } catch {
            Write-Log ('Update failed: ' + $_)
            Set-Content -Path $errorFile -Value ('' + $_)
            if ((-not (Test-Path $target)) -and (Test-Path $backup)) { Move-Item $backup $target -Force }
            Start-Process -FilePath $target
        }
        """;

    /// <summary>A single-quoted PowerShell string literal — paths walk in verbatim, never expanded.</summary>
    internal static string Quote(string s) => "'" + s.Replace("'", "''") + "'";
}
