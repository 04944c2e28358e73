/*
 * Holds one application user account: stored credential strings, a role string and activity
 * timestamps. It also has three computed properties marked NotMapped, so they are excluded from
 * database mapping and serve only for display and permission checks.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Eta.Domain.Models
{
    public class AppUser
    {
        public int Id { get; set; }

        public string Username { get; set; } = string.Empty;

        public string FullName { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? Phone { get; set; }

        public string PasswordHash { get; set; } = string.Empty;
        public string PasswordSalt { get; set; } = string.Empty;

        public string Role { get; set; } = "Accountant"; // Admin, Accountant, Cashier, Auditor, SuperAdmin

        public bool IsActive { get; set; } = true;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastLoginAt { get; set; }

        [NotMapped]
        public string StatusText => IsActive ? "نشط" : "معطّل";

        [NotMapped]
        public bool IsSuperAdmin => Role == "SuperAdmin" || Username.Equals("superadmin", StringComparison.OrdinalIgnoreCase);

        [NotMapped]
        public string RoleArabic => Role switch
        {
            "SuperAdmin" => "مدير النظام الأعلى (Super Admin)",
            "Admin" => "المدير العام",
            "Accountant" => "محاسب",
            "Cashier" => "كاشير (POS)",
            "Auditor" => "مراجع ضريبي",
            _ => Role
        };
    }
}
