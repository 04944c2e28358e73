/*
 * Looks up, creates, edits, deletes and authenticates application accounts held in the Users set
 * of the database context. Passwords go through PasswordHasher, which makes a fresh salt on every
 * hash. Each method works through the one context passed in and calls SaveChanges itself, so a
 * change is written before the method returns. Checked failures come back through the Success flag
 * of the returned tuple, with an Arabic Message for the user. Usernames are compared
 * case-insensitively throughout, and the account with role SuperAdmin or username superadmin is
 * handled apart from the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eta.Core.Security;
using Eta.Domain.Models;
using Eta.Infrastructure.Persistence;

namespace Eta.Infrastructure.Security
{
    /// <summary>
    /// إدارة حسابات مستخدمي التطبيق وتسجيل الدخول (جدول Users، كلمات المرور مجزأة PBKDF2 عبر PasswordHasher).
    /// </summary>
    public class UserManager
    {
        /// <summary>
        /// Shared by every method; each mutating call saves its own changes through it.
        /// </summary>
        private readonly AppDbContext _db;

        public UserManager(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// التحقق من بيانات الدخول.
        /// </summary>
        public (bool Success, string Message, AppUser? User) Authenticate(string username, string password)
        {
            // Only the username is tested for whitespace; a password made of spaces passes on to
            // verification.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                return (false, "يرجى إدخال اسم المستخدم وكلمة المرور.", null);
            }

            // Both sides are lower-cased, so " Sales " typed at login matches a stored "sales".
            var normalized = username.Trim().ToLower();
            var user = _db.Users.FirstOrDefault(u => u.Username.ToLower() == normalized);

            // An unknown user and a wrong password give the same message. The active flag is
            // checked only after the password matches, so the disabled-account message needs the
            // right password.
            if (user == null || !PasswordHasher.VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
            {
                return (false, "اسم المستخدم أو كلمة المرور غير صحيحة.", null);
            }

            if (!user.IsActive)
            {
                return (false, "هذا الحساب معطّل. يرجى التواصل مع مدير النظام.", null);
            }

            // Only a successful login stamps LastLoginAt, in UTC, and saves it.
            user.LastLoginAt = DateTime.UtcNow;
            _db.SaveChanges();

            return (true, $"مرحباً {user.FullName}", user);
        }

        /// <summary>
        /// قائمة مستخدمي التطبيق المعروضة في شاشة إدارة المستخدمين (بدون حساب مدير النظام الأعلى).
        /// </summary>
        public List<AppUser> GetApplicationUsers()
        {
            // An account is hidden if its role is SuperAdmin or its username is superadmin in any
            // casing; the rest come back in Id order.
            return _db.Users
                .Where(u => u.Role != "SuperAdmin" && u.Username.ToLower() != "superadmin")
                .OrderBy(u => u.Id)
                .ToList();
        }

        /// <summary>
        /// إنشاء حساب مستخدم جديد.
        /// </summary>
        public (bool Success, string Message, AppUser? User) CreateUser(string username, string fullName, string password, string role, string? email, string? phone)
        {
            // A null username becomes empty. The name is stored trimmed with its casing kept, but
            // the duplicate check uses its lower-case form, so "Sales" is refused when "sales"
            // exists.
            var normalized = (username ?? string.Empty).Trim();
            var lower = normalized.ToLower();
            if (_db.Users.Any(u => u.Username.ToLower() == lower))
            {
                return (false, $"اسم المستخدم '{normalized}' مستخدم بالفعل. يرجى اختيار اسم آخر.", null);
            }

            // Each call salts afresh, so two users with the same password store different hashes.
            var (hash, salt) = PasswordHasher.HashPassword(password);
            // A blank full name falls back to the username, a blank email or phone is stored as
            // null, and every new account starts active.
            var user = new AppUser
            {
                Username = normalized,
                FullName = string.IsNullOrWhiteSpace(fullName) ? normalized : fullName.Trim(),
                Role = role,
                Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
                Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
                PasswordHash = hash,
                PasswordSalt = salt,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };

            _db.Users.Add(user);
            _db.SaveChanges();
            return (true, "تم إنشاء المستخدم بنجاح.", user);
        }

        /// <summary>
        /// تحديث بيانات مستخدم (الاسم، الصلاحية، الحالة، البريد، الهاتف).
        /// </summary>
        public (bool Success, string Message) UpdateUser(int userId, string fullName, string role, bool isActive, string? email, string? phone)
        {
            var user = _db.Users.FirstOrDefault(u => u.Id == userId);
            if (user == null)
            {
                return (false, "المستخدم غير موجود.");
            }

            // Values are stored as given, without the trimming CreateUser applies. The message
            // below reports the resulting active state even when it did not change.
            user.FullName = fullName;
            user.Role = role;
            user.IsActive = isActive;
            user.Email = email;
            user.Phone = phone;
            _db.SaveChanges();

            return (true, isActive
                ? $"تم تفعيل حساب المستخدم '{user.Username}' بنجاح."
                : $"تم تعطيل حساب المستخدم '{user.Username}' بنجاح.");
        }

        /// <summary>
        /// حذف مستخدم نهائياً.
        /// </summary>
        public (bool Success, string Message) DeleteUser(int userId)
        {
            var user = _db.Users.FirstOrDefault(u => u.Id == userId);
            if (user == null)
            {
                return (false, "المستخدم غير موجود.");
            }

            // The row is removed outright; Username is still readable for the message because the
            // loaded object stays in memory.
            _db.Users.Remove(user);
            _db.SaveChanges();
            return (true, $"تم حذف المستخدم '{user.Username}' بنجاح.");
        }

        /// <summary>
        /// تعيين كلمة مرور جديدة لمستخدم.
        /// </summary>
        public (bool Success, string Message) ChangePassword(int userId, string newPassword)
        {
            var user = _db.Users.FirstOrDefault(u => u.Id == userId);
            if (user == null)
            {
                return (false, "المستخدم غير موجود.");
            }

            // The salt is replaced along with the hash, so the previous password stops verifying.
            var (hash, salt) = PasswordHasher.HashPassword(newPassword);
            user.PasswordHash = hash;
            user.PasswordSalt = salt;
            _db.SaveChanges();
            return (true, "تم تغيير كلمة المرور بنجاح.");
        }

        /// <summary>
        /// تغيير كلمة مرور حساب مدير النظام الأعلى (Super Admin).
        /// </summary>
        public (bool Success, string Message) ChangeSuperAdminPassword(string newPassword)
        {
            // The role match is tried first; the username match is only a fallback for an account
            // whose role is not SuperAdmin.
            var superAdmin = _db.Users.FirstOrDefault(u => u.Role == "SuperAdmin")
                ?? _db.Users.FirstOrDefault(u => u.Username.ToLower() == "superadmin");
            if (superAdmin == null)
            {
                return (false, "حساب مدير النظام الأعلى (Super Admin) غير موجود.");
            }

            var (hash, salt) = PasswordHasher.HashPassword(newPassword);
            superAdmin.PasswordHash = hash;
            superAdmin.PasswordSalt = salt;
            _db.SaveChanges();
            return (true, "تم تغيير كلمة مرور مدير النظام الأعلى (Super Admin) بنجاح.");
        }
    }
}
