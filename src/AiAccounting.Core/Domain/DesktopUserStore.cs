/*
 * Stores desktop user accounts in a JSON file in the local Config folder, and raises change
 * notifications so that a bound UI refreshes its status and toggle text. Passwords are hashed with
 * PBKDF2-SHA256 into a "PBKDF2$iterations$salt$hash" string, and verification reads the parameters
 * back from that string. Stored values without that prefix are instead compared with the result of
 * DesktopAppSystemSettings.DecryptSecret. Loading a missing, empty or unreadable store creates and
 * saves a single active ADMIN named after the OS user, so LoadAll never returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace AiAccounting.Core.Domain;

/// <summary>
/// 桌面オフライン共有スタッフ/管理員物理アカウント記錄 (User)
/// </summary>
public sealed class DesktopUserRecord : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool _isActive = true;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = "ACCOUNTANT"; // ADMIN / ACCOUNTANT
    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Setting the same value raises no events.
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged(nameof(IsActive));
            // The two badge texts derive from IsActive, so their changes are announced too. No
            // other property raises change events.
            OnPropertyChanged(nameof(StatusBadgeText));
            OnPropertyChanged(nameof(ToggleButtonText));
        }
    }
    public DateTime? LastLoginAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// Any role other than exactly "ADMIN" is shown as the accountant badge.
    /// </summary>
    [JsonIgnore]
    public string RoleBadgeText => Role == "ADMIN" ? "ADMIN (管理者)" : "ACCOUNTANT (会計担当者)";

    [JsonIgnore]
    public string StatusBadgeText => IsActive ? "● 有効" : "○ 無効";

    [JsonIgnore]
    public string ToggleButtonText => IsActive ? "無効化" : "有効化";

    [JsonIgnore]
    public string LastLoginText => LastLoginAt.HasValue ? LastLoginAt.Value.ToString("yyyy-MM-dd HH:mm") : "未ログイン";
}

public static class DesktopUserStore
{
    public static string HashPassword(string plainPassword)
    {
        // An empty password yields an empty hash, and VerifyPassword rejects every password
        // against an empty hash.
        if (string.IsNullOrEmpty(plainPassword))
        {
            return string.Empty;
        }

        // A fresh salt is drawn on each call, so the same password hashes differently each time.
        // Verification must therefore take the salt from the stored string.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(plainPassword),
            salt,
            100_000,
            HashAlgorithmName.SHA256,
            32);
        // The Base64 alphabet has no '$', so the result always splits into exactly four parts.
        return $"PBKDF2$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool VerifyPassword(string plainPassword, string storedHash)
    {
        if (string.IsNullOrEmpty(plainPassword) || string.IsNullOrEmpty(storedHash))
        {
            return false;
        }

        if (storedHash.StartsWith("PBKDF2$", StringComparison.Ordinal))
        {
            var parts = storedHash.Split('$');
            // The stored iteration count and hash length are used, not the constants above, so
            // hashes made with other parameters still verify. A prefixed string of the wrong shape
            // returns false.
            if (parts.Length == 4 && int.TryParse(parts[1], out int iterations))
            {
                byte[] salt = Convert.FromBase64String(parts[2]);
                byte[] expected = Convert.FromBase64String(parts[3]);
                byte[] actual = Rfc2898DeriveBytes.Pbkdf2(
                    Encoding.UTF8.GetBytes(plainPassword),
                    salt,
                    iterations,
                    HashAlgorithmName.SHA256,
                    expected.Length);
                // FixedTimeEquals takes time independent of where the bytes differ.
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }

            return false;
        }

        // The plaintext is compared ordinally with the decrypted value, and an empty decrypted
        // value never matches.
        string unprotected = DesktopAppSystemSettings.DecryptSecret(storedHash);
        return !string.IsNullOrEmpty(unprotected) && string.Equals(plainPassword, unprotected, StringComparison.Ordinal);
    }

    public static string GetStoreFilePath()
    {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "desktop_users.json");
    }

    public static List<DesktopUserRecord> LoadAll()
    {
        string path = GetStoreFilePath();
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var records = JsonSerializer.Deserialize<List<DesktopUserRecord>>(json);
                if (records != null && records.Count > 0)
                {
                    return records;
                }
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(path, $"{path}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }

        // Khởi tạo tài khoản Administrator mặc định khi phần mềm mới chạy lần đầu
        string osUser = string.IsNullOrWhiteSpace(Environment.UserName) ? "admin" : Environment.UserName;
        // The default account has an empty PasswordHash, so VerifyPassword rejects every password
        // for it. Its LastLoginAt makes it the pick in AuditLogStore's actor lookup.
        var defaultUsers = new List<DesktopUserRecord>
        {
            new DesktopUserRecord
            {
                Username = osUser,
                DisplayName = "システム管理者",
                Role = "ADMIN",
                IsActive = true,
                LastLoginAt = DateTime.Now,
                CreatedAt = DateTime.Now
            }
        };
        // The account is saved at once so that later loads return this same account and Id instead
        // of creating a new default each time.
        SaveAll(defaultUsers);
        return defaultUsers;
    }

    public static void SaveAll(IEnumerable<DesktopUserRecord> users)
    {
        string path = GetStoreFilePath();
        // The whole list is rewritten, so callers must pass every user, not only the changed ones.
        string json = JsonSerializer.Serialize(users.ToList(), new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }
}
