/*
 * A user license whose validity is worked out on each read from the active flag and the expiry
 * time.
 */
namespace AlveVio.SDK.Models;

public class UserLicense
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public List<string> Features { get; set; } = new();
    public int MaxConcurrentConsoles { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Compares the expiry time against UTC now.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > ExpiresAt;
    public bool IsValid => IsActive && !IsExpired;
}
