using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.App;

/// <summary>
/// The settings in settings.json; the BriraRix password apart in password.bin, protected with
/// DPAPI for the current Windows user.
/// </summary>
public sealed class WindowsSettings(string folder)
{
    private string SettingsFile => Path.Combine(folder, "settings.json");
    private string PasswordFile => Path.Combine(folder, "password.bin");

    public AppSettings Load() => AtomicJson.Load<AppSettings>(SettingsFile) ?? new AppSettings();

    /// <summary>
    /// Invalid settings throw before anything is written.
    /// </summary>
    public void Save(AppSettings settings, string password)
    {
        settings.Validate();
        AtomicJson.Save(SettingsFile, settings);
        var plain = Encoding.UTF8.GetBytes(password);
        try
        {
            var temporary = PasswordFile + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, PasswordFile, true);
        }
        finally { Compatibility.ZeroMemory(plain); }
    }

    public string Password() => File.Exists(PasswordFile)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PasswordFile), null, DataProtectionScope.CurrentUser))
        : "";
}
