/*
 * Holds one invoice-number lookup outcome: format validity, active registration, registrant
 * details and dates, status text, and web API use.
 */
namespace AiAccounting.Core.Accounting;

public record NtaInvoiceLookupResult(
    bool IsFormatValid,
    bool IsRegisteredActive,
    string CanonicalNumber,
    string RegisteredName,
    string Address,
    string RegistrationDate,
    string DisposalDate,
    string ExpireDate,
    string StatusMessage,
    bool UsedWebApi
);
