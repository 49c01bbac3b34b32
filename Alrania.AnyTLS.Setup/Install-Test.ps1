# Installs or uninstalls kiki加速器. The setup (Program.InstallAsync) runs this script elevated, from its
# staging directory, after it has verified and extracted the payload there:
#   powershell.exe -File Install-Test.ps1 -Uninstall 0|1 -CreateDesktopShortcut 0|1 [-ZipClientVersion a.b.c.d] [-PortableClientPath <path>]
# It prints "PROGRESS:<percent>:<text>" lines, and on failure "INSTALL_ERROR:<text>" and exits 1. The previous
# install is kept in Rollback-* under the staging directory until the new one is in place, and restored on failure;
# a Rollback-* that could not be restored stays, and the setup then keeps the staging directory.
# Windows PowerShell 5.1: the file is UTF-8 with a BOM so that the Chinese texts are read as written.
param(
    [string]$Uninstall = '0',
    [string]$CreateDesktopShortcut = '0',
    [string]$ZipClientVersion = '',
    [string]$PortableClientPath = ''
)

$ErrorActionPreference = 'Stop'
# The setup reads stdout as UTF-8.
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false

$ServiceName = 'TorveroAnyTLS'
$ClientProcess = 'Torvero.AnyTLS.App'
$UninstallKey = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\SellanexAnyTLS'
# Invite links (tata-anytls://invite?code=…) open the installed client with the link as its one argument.
$ProtocolKey = 'HKLM:\Software\Classes\tata-anytls'
$Staging = $PSScriptRoot
$ShortcutName = 'kiki加速器.lnk'

function Report([int]$Percent, [string]$Text) { [Console]::Out.WriteLine("PROGRESS:${Percent}:$Text") }

# Fails with a message that the setup shows to the user as it is.
$script:Failure = $null
function Fail([string]$Text) { $script:Failure = $Text; throw $Text }

function Get-InstallRoot {
    $existing = (Get-ItemProperty -Path $UninstallKey -Name InstallLocation -ErrorAction SilentlyContinue).InstallLocation
    if ($existing -and [System.IO.Path]::IsPathRooted($existing)) { return $existing }
    return (Join-Path $env:ProgramFiles 'SellaNex AnyTLS')
}

function Get-Sha256([string]$Path) { (Get-FileHash -Algorithm SHA256 -LiteralPath $Path).Hash }

function Get-Shortcuts {
    @((Join-Path ([Environment]::GetFolderPath('CommonPrograms')) $ShortcutName),
      (Join-Path ([Environment]::GetFolderPath('CommonDesktopDirectory')) $ShortcutName))
}

function Stop-Client {
    if (Get-Process -Name $ClientProcess -ErrorAction SilentlyContinue) { Fail '请退出 kiki加速器 后重试。' }
    $service = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
    if ($service -and $service.Status -ne 'Stopped') {
        Stop-Service -Name $ServiceName -Force
        $service.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(30))
    }
}

function New-Shortcut([string]$Path, [string]$Target) {
    $shell = New-Object -ComObject WScript.Shell
    $shortcut = $shell.CreateShortcut($Path)
    $shortcut.TargetPath = $Target
    $shortcut.WorkingDirectory = Split-Path -Parent $Target
    $shortcut.Save()
}

# wintun.dll is not packed: with -ZipClientVersion it is taken from the previous install, from beside the portable
# client or from the download's Runtime\wintun.dll beside the setup (the process that started this script), and must
# match the hash that manifest.json lists for App/Runtime/wintun.dll.
function Copy-Wintun([string]$Root, [string]$Backup) {
    $manifest = Get-Content -LiteralPath (Join-Path $Staging 'manifest.json') -Raw -Encoding UTF8 | ConvertFrom-Json
    $expected = $manifest.files.'App/Runtime/wintun.dll'
    $candidates = @()
    if ($Backup) { $candidates += Join-Path $Backup 'App\Runtime\wintun.dll' }
    if ($PortableClientPath) { $candidates += Join-Path (Split-Path -Parent $PortableClientPath) 'Runtime\wintun.dll' }
    $setup = (Get-Process -Id (Get-CimInstance Win32_Process -Filter "ProcessId=$PID").ParentProcessId -ErrorAction SilentlyContinue).Path
    if ($setup) { $candidates += Join-Path (Split-Path -Parent $setup) 'Runtime\wintun.dll' }
    foreach ($candidate in $candidates) {
        if ((Test-Path -LiteralPath $candidate) -and (Get-Sha256 $candidate) -eq $expected) {
            $runtime = Join-Path $Root 'App\Runtime'
            New-Item -ItemType Directory -Path $runtime -Force | Out-Null
            Copy-Item -LiteralPath $candidate -Destination (Join-Path $runtime 'wintun.dll') -Force
            return
        }
    }
    Fail '缺少与安装包匹配的 wintun.dll。请使用完整的下载包重试。'
}

function Install {
    $root = Get-InstallRoot
    $backup = $null
    $hadService = [bool](Get-Service -Name $ServiceName -ErrorAction SilentlyContinue)
    Report 58 '正在停止旧版本……'
    Stop-Client
    try {
        Report 65 '正在复制文件……'
        New-Item -ItemType Directory -Path $root -Force | Out-Null
        foreach ($part in 'App', 'Service') {
            $current = Join-Path $root $part
            if (Test-Path -LiteralPath $current) {
                if (-not $backup) {
                    $backup = Join-Path $Staging ('Rollback-' + (Get-Date -Format 'yyyyMMddHHmmss'))
                    New-Item -ItemType Directory -Path $backup | Out-Null
                }
                Move-Item -LiteralPath $current -Destination (Join-Path $backup $part)
            }
            Move-Item -LiteralPath (Join-Path $Staging $part) -Destination $current
        }
        if ($ZipClientVersion) { Copy-Wintun $root $backup }
        Copy-Item -LiteralPath $PSCommandPath -Destination (Join-Path $root 'Install-Test.ps1') -Force

        Report 78 '正在配置连接服务……'
        $binary = '"' + (Join-Path $root 'Service\Torvero.AnyTLS.Service.exe') + '"'
        if ($hadService) {
            & sc.exe config $ServiceName binPath= $binary start= auto obj= LocalSystem | Out-Null
            if ($LASTEXITCODE) { Fail '无法配置连接服务。' }
        } else {
            New-Service -Name $ServiceName -BinaryPathName $binary -DisplayName 'kiki加速器 连接服务' -StartupType Automatic | Out-Null
        }
        & sc.exe failure $ServiceName reset= 86400 actions= restart/5000/restart/5000/restart/30000 | Out-Null
        Start-Service -Name $ServiceName
        (Get-Service -Name $ServiceName).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))

        Report 90 '正在创建快捷方式……'
        $version = if ($ZipClientVersion) { $ZipClientVersion } else { (Get-Item -LiteralPath (Join-Path $root 'App\Torvero.AnyTLS.App.dll')).VersionInfo.FileVersion }
        $powershell = Join-Path ([Environment]::SystemDirectory) 'WindowsPowerShell\v1.0\powershell.exe'
        New-Item -Path $UninstallKey -Force | Out-Null
        $values = @{
            DisplayName = 'kiki加速器'; DisplayVersion = $version; Publisher = 'SellaNex'
            InstallLocation = $root; TorveroEnvironment = 'Development'
            DisplayIcon = (Join-Path $root 'App\Torvero.AnyTLS.App.exe')
            UninstallString = "`"$powershell`" -NoProfile -ExecutionPolicy Bypass -File `"$(Join-Path $root 'Install-Test.ps1')`" -Uninstall 1"
        }
        foreach ($name in $values.Keys) { Set-ItemProperty -Path $UninstallKey -Name $name -Value $values[$name] -Type String }
        Set-ItemProperty -Path $UninstallKey -Name NoModify -Value 1 -Type DWord
        Set-ItemProperty -Path $UninstallKey -Name NoRepair -Value 1 -Type DWord
        New-Item -Path $ProtocolKey -Value 'URL:kiki加速器' -Force | Out-Null
        Set-ItemProperty -Path $ProtocolKey -Name 'URL Protocol' -Value '' -Type String
        New-Item -Path "$ProtocolKey\shell\open\command" -Value "`"$($values.DisplayIcon)`" `"%1`"" -Force | Out-Null
        $shortcuts = Get-Shortcuts
        $client = Join-Path $root 'App\Torvero.AnyTLS.App.exe'
        New-Shortcut $shortcuts[0] $client
        if ($CreateDesktopShortcut -eq '1') { New-Shortcut $shortcuts[1] $client }
        elseif (Test-Path -LiteralPath $shortcuts[1]) { Remove-Item -LiteralPath $shortcuts[1] -Force }
    } catch {
        # Puts the previous App and Service back; the backup is deleted only once it has been restored.
        try {
            if ($backup) {
                foreach ($part in 'App', 'Service') {
                    $saved = Join-Path $backup $part
                    if (Test-Path -LiteralPath $saved) {
                        $current = Join-Path $root $part
                        if (Test-Path -LiteralPath $current) { Remove-Item -LiteralPath $current -Recurse -Force }
                        Move-Item -LiteralPath $saved -Destination $current
                    }
                }
                Remove-Item -LiteralPath $backup -Recurse -Force
                if ($hadService) { Start-Service -Name $ServiceName -ErrorAction SilentlyContinue }
            }
        } catch { }
        throw
    }
    if ($backup) { Remove-Item -LiteralPath $backup -Recurse -Force }
    Report 100 '安装完成'
}

function Uninstall {
    $root = Get-InstallRoot
    Report 60 '正在停止连接服务……'
    Stop-Client
    if (Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) {
        & sc.exe delete $ServiceName | Out-Null
        if ($LASTEXITCODE) { Fail '无法删除连接服务。' }
    }
    Report 80 '正在删除文件……'
    foreach ($shortcut in Get-Shortcuts) {
        if (Test-Path -LiteralPath $shortcut) { Remove-Item -LiteralPath $shortcut -Force }
    }
    Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name $ClientProcess -ErrorAction SilentlyContinue
    if (Test-Path -LiteralPath $root) { Remove-Item -LiteralPath $root -Recurse -Force }
    if (Test-Path -LiteralPath $UninstallKey) { Remove-Item -LiteralPath $UninstallKey -Recurse -Force }
    if (Test-Path -LiteralPath $ProtocolKey) { Remove-Item -LiteralPath $ProtocolKey -Recurse -Force }
    Report 100 '卸载完成'
}

try {
    if ($Uninstall -eq '1') { Uninstall } else { Install }
    exit 0
} catch {
    $message = if ($script:Failure) { $script:Failure }
               elseif ($Uninstall -eq '1') { '卸载未完成：' + $_.Exception.Message }
               else { '安装未完成：' + $_.Exception.Message }
    [Console]::Out.WriteLine('INSTALL_ERROR:' + $message)
    exit 1
}
