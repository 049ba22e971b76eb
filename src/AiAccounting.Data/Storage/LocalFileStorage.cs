/*
 * Stores client attachments as AES-encrypted files under a root directory, and moves a client's
 * whole ledger in and out of one encrypted .aiacct file. Both paths share EncryptBytes and
 * DecryptBytes, which write and read a random IV followed by the ciphertext, under a key hashed
 * from the master secret. Archive export and import also need the optional AccountingDbContext
 * from the constructor and throw InvalidOperationException without it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AiAccounting.Core.Domain;
using AiAccounting.Data.Database;
using Microsoft.EntityFrameworkCore;

namespace AiAccounting.Data.Storage;

/// <summary>
/// Serialized as one JSON document; receipts carry their Items and journal entries their Lines
/// because export loads them with Include.
/// </summary>
public record PortableClientArchivePackage(
    ClientCompany Client,
    List<ClientChartOfAccount> Accounts,
    List<AccountingRule> Rules,
    List<Receipt> Receipts,
    List<JournalEntry> JournalEntries
);

public class LocalFileStorage : IFileStorageService
{
    private readonly string _rootDirectory;
    private readonly byte[] _aesKey;
    /// <summary>
    /// Tried after _aesKey when decrypting; it holds the hash of the local master key, so data
    /// written under that key stays readable when another masterSecret is configured.
    /// </summary>
    private readonly byte[][] _fallbackLegacyKeys;
    private readonly AccountingDbContext? _dbContext;

    public LocalFileStorage(string rootDirectory, string? masterSecret = null, AccountingDbContext? dbContext = null)
    {
        _rootDirectory = rootDirectory;
        Directory.CreateDirectory(_rootDirectory);
        var secret = string.IsNullOrWhiteSpace(masterSecret) ? DesktopAppSystemSettings.GetOrCreateLocalMasterKey() : masterSecret;
        // SHA-256 of the UTF-8 secret always yields 32 bytes, giving a 256-bit AES key whatever
        // the secret's length.
        _aesKey = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
        _fallbackLegacyKeys = new[]
        {
            SHA256.HashData(Encoding.UTF8.GetBytes(DesktopAppSystemSettings.GetOrCreateLocalMasterKey())),
        };
        _dbContext = dbContext;
    }

    public async Task<string> SaveEncryptedAttachmentAsync(Guid clientId, string originalFileName, Stream fileStream, CancellationToken cancellationToken = default)
    {
        var clientDir = Path.Combine(_rootDirectory, clientId.ToString("N"));
        Directory.CreateDirectory(clientDir);

        // A UTC yyyyMMddHHmmss timestamp, a random GUID and the original extension plus .enc, so
        // report.pdf becomes <timestamp>_<32 hex digits>.pdf.enc and uploads with the same name do
        // not collide.
        var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}{Path.GetExtension(originalFileName)}.enc";
        var fullPath = Path.Combine(clientDir, fileName);

        // The whole upload is buffered in memory, because EncryptBytes works on a single byte
        // array.
        using var plainMs = new MemoryStream();
        await fileStream.CopyToAsync(plainMs, cancellationToken);
        var encrypted = EncryptBytes(plainMs.ToArray());
        await File.WriteAllBytesAsync(fullPath, encrypted, cancellationToken);

        return fullPath;
    }

    public async Task<Stream> OpenDecryptedAttachmentAsync(string storedFilePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(storedFilePath))
        {
            throw new FileNotFoundException("未找到加密凭证附件", storedFilePath);
        }

        var encryptedBytes = await File.ReadAllBytesAsync(storedFilePath, cancellationToken);
        var plainBytes = DecryptBytes(encryptedBytes);
        return new MemoryStream(plainBytes);
    }

    // ── .aiacct 客户账套便携加密包导出 ──────────────────────────────

    public async Task ExportClientArchiveAsync(Guid clientId, string targetAiacctPath, CancellationToken cancellationToken = default)
    {
        if (_dbContext == null)
        {
            throw new InvalidOperationException("需要绑定 AccountingDbContext 以导出便携账套包。");
        }

        var client = await _dbContext.ClientCompanies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, cancellationToken)
            ?? throw new KeyNotFoundException($"找不到客户账套 {clientId}");

        var accounts = await _dbContext.ChartOfAccounts.AsNoTracking().Where(a => a.ClientId == clientId).ToListAsync(cancellationToken);
        var rules = await _dbContext.AccountingRules.AsNoTracking().Where(r => r.ClientId == clientId).ToListAsync(cancellationToken);
        var receipts = await _dbContext.Receipts.AsNoTracking().Include(r => r.Items).Where(r => r.ClientId == clientId).ToListAsync(cancellationToken);
        var journalEntries = await _dbContext.JournalEntries.AsNoTracking().Include(e => e.Lines).Where(e => e.ClientId == clientId).ToListAsync(cancellationToken);

        var package = new PortableClientArchivePackage(client, accounts, rules, receipts, journalEntries);
        var plainData = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(package);
        var encryptedData = EncryptBytes(plainData);

        // A parent directory is created only when the target path has one; a bare file name is
        // written relative to the current directory.
        var dir = Path.GetDirectoryName(targetAiacctPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await File.WriteAllBytesAsync(targetAiacctPath, encryptedData, cancellationToken);
    }

    // ── .aiacct 客户账套便携加密包导入 ──────────────────────────────

    public async Task<Guid> ImportClientArchiveAsync(string sourceAiacctPath, CancellationToken cancellationToken = default)
    {
        if (_dbContext == null)
        {
            throw new InvalidOperationException("需要绑定 AccountingDbContext 以导入便携账套包。");
        }

        var encryptedData = await File.ReadAllBytesAsync(sourceAiacctPath, cancellationToken);
        var plainData = DecryptBytes(encryptedData);

        var package = System.Text.Json.JsonSerializer.Deserialize<PortableClientArchivePackage>(plainData)
            ?? throw new InvalidDataException("便携账套包 (.aiacct) 格式无效");

        // When the client already exists it is left unchanged, and the package's accounts and
        // rules are not imported either, since they are attached only through the new client's
        // navigation collections.
        var clientExists = await _dbContext.ClientCompanies.AnyAsync(c => c.Id == package.Client.Id, cancellationToken);
        if (!clientExists)
        {
            package.Client.ChartOfAccounts = package.Accounts;
            package.Client.AccountingRules = package.Rules;
            package.Client.Receipts = [];
            // Receipts is emptied before Add so receipts reach the context only through the loop
            // below, which skips ids already stored.
            _dbContext.ClientCompanies.Add(package.Client);
        }

        foreach (var receipt in package.Receipts)
        {
            // Each receipt and journal entry is checked by id, so re-importing the same archive
            // adds no duplicates; this costs one query per record.
            var receiptExists = await _dbContext.Receipts.AnyAsync(r => r.Id == receipt.Id, cancellationToken);
            if (!receiptExists)
            {
                _dbContext.Receipts.Add(receipt);
            }
        }

        foreach (var entry in package.JournalEntries)
        {
            var entryExists = await _dbContext.JournalEntries.AnyAsync(e => e.Id == entry.Id, cancellationToken);
            if (!entryExists)
            {
                _dbContext.JournalEntries.Add(entry);
            }
        }

        // One SaveChanges commits the client, its accounts and rules, and all new receipts and
        // entries together.
        await _dbContext.SaveChangesAsync(cancellationToken);
        return package.Client.Id;
    }

    private byte[] EncryptBytes(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

        var ivLen = aes.IV.Length;
        var cipherLen = cipher.Length;
        // Layout is IV then ciphertext; with AES's 16-byte block and default PKCS7 padding, a
        // 5-byte plaintext gives a 16-byte IV plus 16 cipher bytes, 32 in all.
        var output = new byte[ivLen + cipherLen];
        var offset = 0;

        aes.IV.CopyTo(output.AsSpan(offset, ivLen));
        offset += ivLen;

        cipher.CopyTo(output.AsSpan(offset, cipherLen));
        offset += cipherLen;

        return output;
    }

    private byte[] DecryptBytes(byte[] ivAndCipher)
    {
        // The first 16 bytes are the IV, so at least 17 are needed; any output of EncryptBytes is
        // 32 bytes or more.
        if (ivAndCipher.Length <= 16)
        {
            throw new CryptographicException("密文长度不足");
        }

        Exception? lastException = null;
        // The configured key is tried first, then each fallback; a failure, typically a padding
        // error, is recorded and the next key tried, and the last exception is rethrown only when
        // every key fails.
        foreach (var key in new[] { _aesKey }.Concat(_fallbackLegacyKeys))
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = key;
                aes.IV = ivAndCipher[..16];
                using var decryptor = aes.CreateDecryptor();
                return decryptor.TransformFinalBlock(ivAndCipher, 16, ivAndCipher.Length - 16);
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }

        throw lastException ?? new CryptographicException("无法解密凭证附件");
    }
}
