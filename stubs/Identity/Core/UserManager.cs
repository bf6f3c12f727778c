// Stand-in for ASP.NET Identity's UserManager<TUser> (Microsoft.AspNet.Identity.Core is not served here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// User accounts over an <see cref="IUserStore{TUser}"/>: unique user names, salted PBKDF2 password hashes,
    /// role membership, one-time password-reset codes (through <see cref="UserTokenProvider"/>), e-mail through
    /// <see cref="EmailService"/> and the claims identity used for sign-in.
    /// </summary>
    public class UserManager<TUser> : IDisposable where TUser : IdentityUser
    {
        private const string ResetPasswordPurpose = "ResetPassword";
        private const int MinPasswordLength = 6;

        public UserManager(IUserStore<TUser> store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        protected internal IUserStore<TUser> Store { get; set; }

        public IIdentityMessageService EmailService { get; set; }

        public IUserTokenProvider<TUser> UserTokenProvider { get; set; }

        public virtual IQueryable<TUser> Users
        {
            get { return Store.Users; }
        }

        public virtual Task<TUser> FindByIdAsync(string userId)
        {
            return Store.FindByIdAsync(userId);
        }

        public virtual Task<TUser> FindByNameAsync(string userName)
        {
            return Store.FindByNameAsync(userName);
        }

        public virtual Task<TUser> FindByEmailAsync(string email)
        {
            return Store.FindByEmailAsync(email);
        }

        /// <summary>
        /// Creates a user without a password (one who signs in elsewhere, e.g. against the directory).
        /// </summary>
        public virtual async Task<IdentityResult> CreateAsync(TUser user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            var result = await ValidateUserAsync(user);
            if (result != null)
                return result;
            user.SecurityStamp = Guid.NewGuid().ToString();
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> CreateAsync(TUser user, string password)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            var result = CheckNewPassword(password) ?? await ValidateUserAsync(user);
            if (result != null)
                return result;
            user.PasswordHash = PasswordHasher.Hash(password);
            user.SecurityStamp = Guid.NewGuid().ToString();
            await Store.CreateAsync(user);
            return IdentityResult.Success;
        }

        public virtual async Task<IdentityResult> UpdateAsync(TUser user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            var result = await ValidateUserAsync(user);
            if (result != null)
                return result;
            await Store.UpdateAsync(user);
            return IdentityResult.Success;
        }

        public virtual Task<bool> CheckPasswordAsync(TUser user, string password)
        {
            return Task.FromResult(user != null && PasswordHasher.Verify(user.PasswordHash, password));
        }

        public virtual async Task<IdentityResult> ChangePasswordAsync(string userId, string currentPassword, string newPassword)
        {
            var user = await FindExistingAsync(userId);
            if (!PasswordHasher.Verify(user.PasswordHash, currentPassword))
                return IdentityResult.Failed("Incorrect password.");
            return await SetPasswordAsync(user, newPassword);
        }

        public virtual async Task<string> GeneratePasswordResetTokenAsync(string userId)
        {
            var user = await FindExistingAsync(userId);
            if (UserTokenProvider == null)
                throw new NotSupportedException("No IUserTokenProvider is registered.");
            return await UserTokenProvider.GenerateAsync(ResetPasswordPurpose, this, user);
        }

        /// <summary>
        /// Sets a new password if the code was made for this user and is still valid. The new security stamp
        /// makes every earlier code invalid, so a code works once.
        /// </summary>
        public virtual async Task<IdentityResult> ResetPasswordAsync(string userId, string token, string newPassword)
        {
            var user = await FindExistingAsync(userId);
            if (UserTokenProvider == null)
                throw new NotSupportedException("No IUserTokenProvider is registered.");
            if (!await UserTokenProvider.ValidateAsync(ResetPasswordPurpose, token, this, user))
                return IdentityResult.Failed("Invalid token.");
            return await SetPasswordAsync(user, newPassword);
        }

        public virtual Task<IdentityResult> AddToRoleAsync(string userId, string role)
        {
            return AddToRolesAsync(userId, role);
        }

        public virtual async Task<IdentityResult> AddToRolesAsync(string userId, params string[] roles)
        {
            var user = await FindExistingAsync(userId);
            var current = await Store.GetRolesAsync(user);
            if (roles.Any(r => current.Contains(r)))
                return IdentityResult.Failed("User already in role.");
            foreach (var role in roles)
                await Store.AddToRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IdentityResult> RemoveFromRolesAsync(string userId, params string[] roles)
        {
            var user = await FindExistingAsync(userId);
            var current = await Store.GetRolesAsync(user);
            if (roles.Any(r => !current.Contains(r)))
                return IdentityResult.Failed("User is not in role.");
            foreach (var role in roles)
                await Store.RemoveFromRoleAsync(user, role);
            return await UpdateAsync(user);
        }

        public virtual async Task<IList<string>> GetRolesAsync(string userId)
        {
            return await Store.GetRolesAsync(await FindExistingAsync(userId));
        }

        public virtual async Task SendEmailAsync(string userId, string subject, string body)
        {
            if (EmailService == null)
                return;
            var user = await FindExistingAsync(userId);
            await EmailService.SendAsync(new IdentityMessage { Destination = user.Email, Subject = subject, Body = body });
        }

        /// <summary>
        /// The identity a sign-in puts in the cookie: user id (NameIdentifier), user name (Name) and one Role
        /// claim per role.
        /// </summary>
        public virtual async Task<ClaimsIdentity> CreateIdentityAsync(TUser user, string authenticationType)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));
            // The identity carries only the user id, name and role claims. Identity's default
            // ClaimsIdentityFactory also adds an identity-provider claim, plus a security-stamp
            // claim when the store supports security stamps. That stamp claim is what lets a new
            // stamp end existing sign-ins.
            var identity = new ClaimsIdentity(authenticationType, ClaimTypes.Name, ClaimTypes.Role);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            foreach (var role in await Store.GetRolesAsync(user))
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            return identity;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Store.Dispose();
        }

        private async Task<TUser> FindExistingAsync(string userId)
        {
            var user = await Store.FindByIdAsync(userId);
            if (user == null)
                throw new InvalidOperationException("UserId not found.");
            return user;
        }

        private async Task<IdentityResult> SetPasswordAsync(TUser user, string newPassword)
        {
            var result = CheckNewPassword(newPassword);
            if (result != null)
                return result;
            user.PasswordHash = PasswordHasher.Hash(newPassword);
            user.SecurityStamp = Guid.NewGuid().ToString();
            return await UpdateAsync(user);
        }

        private static IdentityResult CheckNewPassword(string password)
        {
            if (password == null || password.Length < MinPasswordLength)
                return IdentityResult.Failed("Passwords must be at least " + MinPasswordLength + " characters.");
            return null;
        }

        private async Task<IdentityResult> ValidateUserAsync(TUser user)
        {
            // This stub checks only for a blank name or one another user already holds, so any
            // characters pass. ASP.NET Identity's default UserValidator also has
            // AllowOnlyAlphanumericUserNames on, and so refuses names with characters other than
            // letters, digits, '@', '_' and '.'.
            if (string.IsNullOrWhiteSpace(user.UserName))
                return IdentityResult.Failed("Name cannot be null or empty.");
            var owner = await Store.FindByNameAsync(user.UserName);
            if (owner != null && owner.Id != user.Id)
                return IdentityResult.Failed("Name " + user.UserName + " is already taken.");
            return null;
        }
    }

    /// <summary>
    /// Salted PBKDF2 (HMAC-SHA256) password hashes: base64 of version byte, 16-byte salt, 32-byte subkey.
    /// </summary>
    internal static class PasswordHasher
    {
        /// <summary>
        /// Identity 2's own hasher writes version byte 0 and uses PBKDF2 with HMAC-SHA1 and 1000
        /// iterations. This stub writes version byte 1 with SHA-256 and 10000 iterations. A hash
        /// made by the library therefore fails the version check in Verify here, and a hash made
        /// here does not verify in the library.
        /// </summary>
        private const byte Version = 1;
        private const int Iterations = 10000;
        private const int SaltLength = 16;
        private const int KeyLength = 32;

        public static string Hash(string password)
        {
            var salt = new byte[SaltLength];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            var result = new byte[1 + SaltLength + KeyLength];
            result[0] = Version;
            Buffer.BlockCopy(salt, 0, result, 1, SaltLength);
            Buffer.BlockCopy(Derive(password, salt), 0, result, 1 + SaltLength, KeyLength);
            return Convert.ToBase64String(result);
        }

        public static bool Verify(string hash, string password)
        {
            if (hash == null || password == null)
                return false;
            byte[] stored;
            try
            {
                stored = Convert.FromBase64String(hash);
            }
            catch (FormatException)
            {
                return false;
            }
            if (stored.Length != 1 + SaltLength + KeyLength || stored[0] != Version)
                return false;
            var salt = new byte[SaltLength];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltLength);
            var key = Derive(password, salt);
            int diff = 0;
            for (int i = 0; i < KeyLength; i++)
                diff |= key[i] ^ stored[1 + SaltLength + i];
            return diff == 0;
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(KeyLength);
        }
    }
}
