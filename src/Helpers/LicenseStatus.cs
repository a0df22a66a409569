/*
 * Lists the license states: valid, expiring soon, missing, expired and corrupted.
 */
namespace PelsaTor.Helpers
{
    // ==========================================
    // Перечисление состояний лицензии
    // ==========================================
    public enum LicenseStatus
    {
        Valid,
        ExpiringSoon,
        Missing,
        Expired,
        Corrupted
    }
}
