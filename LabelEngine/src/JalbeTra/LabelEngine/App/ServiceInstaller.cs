using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Installs, updates, and removes the Windows service that runs the LabelEngine automation
/// worker. Every operation shows a UAC prompt and runs a PowerShell script elevated. Credentials are
/// handed to the script through a temporary file - never on the PowerShell command line.
/// </summary>
public static class ServiceInstaller
{
	/// <summary>
	/// Substituted into every script as the sc.exe service name, so install, re-account and
	/// uninstall must all use this same value.
	/// </summary>
	private const string ServiceName = "LabelEngineAutomation";

	/// <summary>
	/// Returns the full path to the service executable bundled with this app
	/// (<c>Service\JalbeTra.LabelEngine.Service.exe</c> alongside the running app), or null if it isn't
	/// there - which means this build wasn't packaged with the service build copied into
	/// <c>&lt;runtime&gt;\Service\</c>.
	/// </summary>
	public static string FindBundledServiceExePath()
	{
		// ProcessPath can be null, in which case GetDirectoryName yields null and the lookup
		// reports no bundled executable.
		var appDirectory = Path.GetDirectoryName(Environment.ProcessPath);
		if (string.IsNullOrEmpty(appDirectory))
		{
			return null;
		}

		var candidate = Path.Combine(appDirectory, "Service", "JalbeTra.LabelEngine.Service.exe");
		return File.Exists(candidate) ? candidate : null;
	}

	/// <summary>
	/// Registers the automation service, granted modify access to <see cref="AppPaths.SettingsDirectory"/>,
	/// running under <paramref name="account"/> (DOMAIN\user, .\user, or an MSA/gMSA account name) with
	/// <paramref name="password"/>. Leave the password empty for an MSA/gMSA account.
	/// </summary>
	public static Task<int> InstallAsync(string account, string password)
	{
		var exePath = FindBundledServiceExePath();
		if (exePath == null)
		{
			throw new InvalidOperationException(
				"The bundled service executable was not found alongside the app - reinstall LabelEngine to restore it.");
		}

		// Each placeholder is replaced once with a single-quote-escaped value, so quotes in an
		// account, password or path can't end the PowerShell string literal. The logon-right
		// fragment goes in first and unescaped because it is script text, not a value.
		var script = InstallTemplate
			.Replace("__GRANT_LOGON_RIGHT__", BuildGrantLogonRightFragment())
			.Replace("__ACCOUNT__", EscapeSingleQuoted(account))
			.Replace("__PASSWORD__", EscapeSingleQuoted(password))
			.Replace("__EXEPATH__", EscapeSingleQuoted(exePath))
			.Replace("__SERVICENAME__", EscapeSingleQuoted(ServiceName))
			.Replace("__DATADIR__", EscapeSingleQuoted(AppPaths.SettingsDirectory));
		return RunElevatedScriptAsync(script);
	}

	/// <summary>
	/// Re-points the already-registered service at a new account and re-grants <see cref="AppPaths.SettingsDirectory"/>.
	/// </summary>
	public static Task<int> UpdateAccountAsync(string account, string password)
	{
		// No executable check here: this only reconfigures a service that is already registered,
		// so binPath is left as it is.
		var script = UpdateAccountTemplate
			.Replace("__GRANT_LOGON_RIGHT__", BuildGrantLogonRightFragment())
			.Replace("__ACCOUNT__", EscapeSingleQuoted(account))
			.Replace("__PASSWORD__", EscapeSingleQuoted(password))
			.Replace("__SERVICENAME__", EscapeSingleQuoted(ServiceName))
			.Replace("__DATADIR__", EscapeSingleQuoted(AppPaths.SettingsDirectory));
		return RunElevatedScriptAsync(script);
	}

	/// <summary>Stops and removes the automation service.</summary>
	public static Task<int> UninstallAsync()
	{
		// Only the service name is substituted; the data directory ACL granted at install is left
		// in place.
		var script = UninstallTemplate
			.Replace("__SERVICENAME__", EscapeSingleQuoted(ServiceName));
		return RunElevatedScriptAsync(script);
	}

	/// <summary>
	/// Escapes a value for a PowerShell single-quoted string. PowerShell also treats the typographic
	/// single quotes as quote characters, so those are doubled as well.
	/// </summary>
	private static string EscapeSingleQuoted(string value) => value
		.Replace("'", "''")
		.Replace("\u2018", "\u2018\u2018")
		.Replace("\u2019", "\u2019\u2019")
		.Replace("\u201A", "\u201A\u201A")
		.Replace("\u201B", "\u201B\u201B");

	/// <summary>
	/// Adds the resolved account's SID to <c>SeServiceLogonRight</c> - a fresh/dedicated account
	/// won't otherwise have it, and <c>sc.exe config</c> does not grant it. Reads and rewrites the
	/// <c>SeServiceLogonRight</c> line directly with <c>secedit</c> (export &rarr; edit &rarr;
	/// configure). Assumes <c>$aclAccount</c> and <c>$account</c> are already defined in the calling
	/// script.
	/// </summary>
	private static string BuildGrantLogonRightFragment() => """
		$sid = (New-Object System.Security.Principal.NTAccount($aclAccount)).Translate([System.Security.Principal.SecurityIdentifier]).Value
		$tempCfg = Join-Path $env:TEMP ("le-secpol-" + [guid]::NewGuid() + ".inf")
		$tempDb = Join-Path $env:TEMP ("le-secpol-" + [guid]::NewGuid() + ".sdb")
		secedit /export /cfg $tempCfg /areas USER_RIGHTS | Out-Null
		$content = Get-Content $tempCfg
		if ($content -match '^SeServiceLogonRight\s*=') {
		    $content = $content -replace '(SeServiceLogonRight\s*=\s*)(.*)', "`$1`$2,*$sid"
		} else {
		    $content += "SeServiceLogonRight = *$sid"
		}
		$content | Set-Content $tempCfg
		secedit /configure /db $tempDb /cfg $tempCfg /areas USER_RIGHTS | Out-Null
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
		Remove-Item $tempCfg, $tempDb -ErrorAction SilentlyContinue
		""";

	/// <summary>
	/// Writes the script to a temp .ps1, runs it elevated (UAC prompt), waits for it, then deletes it.
	/// Returns the script's exit code.
	/// </summary>
	private static async Task<int> RunElevatedScriptAsync(string script)
	{
		// A GUID-based name keeps concurrent runs from overwriting each other's script file.
		var scriptPath = Path.Combine(Path.GetTempPath(), $"le-svc-{Guid.NewGuid():N}.ps1");
		try
		{
			await File.WriteAllTextAsync(scriptPath, script);
			// WaitForExit blocks, so it runs on a pool thread to keep the UI thread responsive
			// while the UAC prompt and the script run.
			return await Task.Run(() =>
			{
				// UseShellExecute with the runas verb is what raises the UAC prompt; it also means
				// output can't be redirected, so the exit code is the only result that comes back.
				var startInfo = new ProcessStartInfo
				{
					FileName = "powershell.exe",
					Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"",
					UseShellExecute = true,
					Verb = "runas"
				};
				// If the user declines the UAC prompt, Process.Start throws instead of returning a
				// process, and the finally block still deletes the script file.
				using var process = Process.Start(startInfo)
					?? throw new InvalidOperationException("Failed to launch the elevated installer script.");
				process.WaitForExit();
				return process.ExitCode;
			});
		}
		finally
		{
			try
			{
				// The file holds the escaped password in plain text, so it is deleted on every
				// path, including failure.
				File.Delete(scriptPath);
			}
			catch
			{
				// Temp cleanup failure isn't worth surfacing.
			}
		}
	}

	/// <summary>
	/// The logon right is granted before sc.exe create so the service can log on when it is started
	/// at the end. With $ErrorActionPreference set to Stop, only cmdlet errors end the script;
	/// native tools are checked through $LASTEXITCODE after each step.
	/// </summary>
	private const string InstallTemplate = """
		$ErrorActionPreference = 'Stop'
		$account = '__ACCOUNT__'
		$password = '__PASSWORD__'
		# Windows PowerShell drops an empty argument to a native command, so an MSA's empty
		# password goes to sc.exe as "".
		if ($password -eq '') { $password = '""' }
		$exePath = '__EXEPATH__'
		$serviceName = '__SERVICENAME__'
		$dataDir = '__DATADIR__'
		$aclAccount = $account
		if ($aclAccount.StartsWith('.\')) { $aclAccount = "$env:COMPUTERNAME\" + $aclAccount.Substring(2) }

		__GRANT_LOGON_RIGHT__

		# The image path is stored quoted (\" reaches sc.exe as "), so a folder with spaces cannot
		# run an executable at an earlier space-separated prefix.
		sc.exe create $serviceName binPath= "\`"$exePath\`"" obj= "$account" password= "$password" start= demand
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		icacls $dataDir /grant "${aclAccount}:(OI)(CI)M" /T
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		sc.exe start $serviceName
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		exit 0
		""";

	/// <summary>
	/// Unlike the install script, this one does not restart the service, so the new account takes
	/// effect at the next start.
	/// </summary>
	private const string UpdateAccountTemplate = """
		$ErrorActionPreference = 'Stop'
		$account = '__ACCOUNT__'
		$password = '__PASSWORD__'
		# Windows PowerShell drops an empty argument to a native command, so an MSA's empty
		# password goes to sc.exe as "".
		if ($password -eq '') { $password = '""' }
		$serviceName = '__SERVICENAME__'
		$dataDir = '__DATADIR__'
		$aclAccount = $account
		if ($aclAccount.StartsWith('.\')) { $aclAccount = "$env:COMPUTERNAME\" + $aclAccount.Substring(2) }

		__GRANT_LOGON_RIGHT__

		sc.exe config $serviceName obj= "$account" password= "$password"
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		icacls $dataDir /grant "${aclAccount}:(OI)(CI)M" /T
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		exit 0
		""";

	/// <summary>
	/// The stop result is discarded because a service that is already stopped makes sc.exe stop
	/// fail; only the delete result decides the exit code.
	/// </summary>
	private const string UninstallTemplate = """
		$serviceName = '__SERVICENAME__'

		sc.exe stop $serviceName | Out-Null
		sc.exe delete $serviceName
		if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }

		exit 0
		""";
}
