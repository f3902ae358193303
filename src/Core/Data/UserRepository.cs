/*
 * Stores users and checks their passwords and PINs. Secrets are salted PBKDF2-SHA256 hashes: 32
 * bytes from 10000 iterations with a 16-byte random salt. A PIN login has no user name, so
 * PinOwner hashes the entered PIN against the salt of each user with a PIN until one matches. Add
 * and Update run CheckCodes first to refuse a PIN or UNP code held by another user.
 * ApplyPasswordHash stores a ready hash and forces a change, and Update with a new password clears
 * that flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using Torvetia.Core.Abstractions;
using Torvetia.Core.Models;

namespace Torvetia.Data
{
    /// <summary>
    /// Потребителите. Паролата и PIN-ът се пазят само като PBKDF2 (SHA-256) със собствена сол.
    /// </summary>
    public sealed class UserRepository : IUserRepository
    {
        /// <summary>
        /// Hash uses this both to store and to verify, so changing it makes every stored hash fail
        /// to match.
        /// </summary>
        private const int Iterations = 10000;
        /// <summary>
        /// Hash and salt columns are never selected here, so User objects carry no secrets.
        /// </summary>
        private const string Columns = "id AS Id, user_name AS UserName, display_name AS DisplayName, role AS Role, level AS Level, " +
                                       "operator_no AS OperatorNo, unp_code AS UnpCode, is_active AS IsActive, hide_on_login AS HideOnLogin";

        public Db Db { get; }

        public UserRepository(Db db)
        {
            Db = db;
        }

        /// <summary>
        /// Id with the hash and salt of one secret, either a password or a PIN depending on the
        /// query.
        /// </summary>
        private sealed class Secret
        {
            public int Id { get; set; }
            public byte[] Hash { get; set; }
            public byte[] Salt { get; set; }
        }

        /// <summary>
        /// where is appended as raw text; callers pass fixed SQL and put values in args.
        /// </summary>
        private List<User> Query(string where, object args = null)
        {
            using (IDbConnection c = Db.Open())
                return c.Query<User>("SELECT " + Columns + " FROM users " + where, args).ToList();
        }

        private User FindById(int id) => Query("WHERE id = @id", new { id }).FirstOrDefault();

        public User FindByUserName(string userName) => Query("WHERE user_name = @userName", new { userName }).FirstOrDefault();

        public User FindByPin(string pin)
        {
            // exceptUserId 0 excludes nobody as long as no user has id 0.
            var id = PinOwner(pin, 0, loginOnly: true);
            return id == null ? null : FindById(id.Value);
        }

        public bool PinInUse(string pin, int exceptUserId)
            => PinOwner(pin, exceptUserId, loginOnly: false) != null;

        private int? PinOwner(string pin, int exceptUserId, bool loginOnly)
        {
            // A null or empty PIN matches no one, for login and for the duplicate check alike.
            if (string.IsNullOrEmpty(pin)) return null;
            using (IDbConnection c = Db.Open())
            {
                // Each row costs one PBKDF2 run until a match, so the work grows with the number
                // of users holding a PIN. Only login adds the active and unblocked filter, so the
                // duplicate check also counts inactive and blocked users' PINs.
                var rows = c.Query<Secret>("SELECT id AS Id, pin_hash AS Hash, pin_salt AS Salt FROM users WHERE pin_hash IS NOT NULL AND id <> @exceptUserId" +
                                           (loginOnly ? " AND is_active = 1 AND pin_blocked = 0" : ""), new { exceptUserId });
                return rows.FirstOrDefault(r => Hash(pin, r.Salt).SequenceEqual(r.Hash))?.Id;
            }
        }

        public bool VerifyPassword(string userName, string password)
        {
            using (IDbConnection c = Db.Open())
            {
                var row = c.QueryFirstOrDefault<Secret>(
                    "SELECT id AS Id, password_hash AS Hash, password_salt AS Salt FROM users WHERE user_name = @userName AND is_active = 1",
                    new { userName });
                // An unknown or inactive user, or one without a password hash, yields false. A
                // null password is hashed as "".
                return row?.Hash != null && Hash(password ?? "", row.Salt).SequenceEqual(row.Hash);
            }
        }

        public bool MustChangePassword(string userName)
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT must_change_password FROM users WHERE user_name = @userName", new { userName }) != 0;
        }

        public bool HasPin(int userId)
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE id = @userId AND pin_hash IS NOT NULL", new { userId }) > 0;
        }

        public bool UnpCodeInUse(string unpCode, int exceptUserId)
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<long>("SELECT COUNT(*) FROM users WHERE unp_code = @unpCode COLLATE NOCASE AND id <> @exceptUserId",
                    new { unpCode, exceptUserId }) > 0;
        }

        public IReadOnlyList<User> LoginList() => Query("WHERE is_active = 1 AND hide_on_login = 0 ORDER BY display_name");

        public int Count()
        {
            using (IDbConnection c = Db.Open())
                return c.ExecuteScalar<int>("SELECT COUNT(*) FROM users");
        }

        public int Add(User user, string password, string pin)
        {
            CheckCodes(user, pin);
            var passwordHash = NewHash(password ?? "");
            // Only null means no PIN; an empty string is hashed and stored, though PinOwner never
            // matches an empty PIN.
            var pinHash = pin == null ? null : NewHash(pin);
            using (IDbConnection c = Db.Open())
            {
                // last_insert_rowid runs on the same connection, so it returns the id of this
                // insert, which is written back into user.Id.
                user.Id = c.ExecuteScalar<int>(
                    "INSERT INTO users (user_name, display_name, role, level, operator_no, unp_code, is_active, hide_on_login, password_hash, password_salt, pin_hash, pin_salt) " +
                    "VALUES (@UserName, @DisplayName, @Role, @Level, @OperatorNo, @UnpCode, @IsActive, @HideOnLogin, @ph, @ps, @pinh, @pins); SELECT last_insert_rowid();",
                    new { user.UserName, user.DisplayName, user.Role, user.Level, user.OperatorNo, user.UnpCode, user.IsActive, user.HideOnLogin,
                          ph = passwordHash.Item1, ps = passwordHash.Item2, pinh = pinHash?.Item1, pins = pinHash?.Item2 });
            }
            return user.Id;
        }

        public void Update(User user, string password, string pin)
        {
            CheckCodes(user, pin);
            using (IDbConnection c = Db.Open())
            using (var tx = c.BeginTransaction())
            {
                // Profile fields are always overwritten; password and PIN change only when a
                // non-null value is passed.
                c.Execute("UPDATE users SET user_name = @UserName, display_name = @DisplayName, role = @Role, level = @Level, operator_no = @OperatorNo, " +
                          "unp_code = @UnpCode, is_active = @IsActive, hide_on_login = @HideOnLogin WHERE id = @Id", user, tx);
                if (password != null)
                {
                    var h = NewHash(password);
                    // Setting a new password clears the forced-change flag set by
                    // ApplyPasswordHash.
                    c.Execute("UPDATE users SET password_hash = @h, password_salt = @s, must_change_password = 0 WHERE id = @Id",
                        new { h = h.Item1, s = h.Item2, user.Id }, tx);
                }
                if (pin != null)
                {
                    var h = NewHash(pin);
                    // A new PIN also lifts a block set by BlockPin.
                    c.Execute("UPDATE users SET pin_hash = @h, pin_salt = @s, pin_blocked = 0 WHERE id = @Id",
                        new { h = h.Item1, s = h.Item2, user.Id }, tx);
                }
                tx.Commit();
            }
        }

        private void CheckCodes(User user, string pin)
        {
            if (!string.IsNullOrEmpty(user.UnpCode) && UnpCodeInUse(user.UnpCode, user.Id))
                throw new InvalidOperationException("Този УНП код вече се ползва от друг потребител.");
            if (!string.IsNullOrEmpty(pin) && PinInUse(pin, user.Id))
                throw new InvalidOperationException("Този PIN вече се ползва от друг потребител.");
        }

        public void ClearPin(int userId, int byUserId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE users SET pin_hash = NULL, pin_salt = NULL, pin_blocked = 0, pin_cleared_by = @byUserId WHERE id = @userId",
                    new { userId, byUserId });
        }

        public void BlockPin(int userId)
        {
            using (IDbConnection c = Db.Open())
                c.Execute("UPDATE users SET pin_blocked = 1 WHERE id = @userId", new { userId });
        }

        /// <summary>Готов хеш и сол (нулиране на паролата отвън); при следващ вход паролата се сменя.</summary>
        public bool ApplyPasswordHash(string userName, byte[] hash, byte[] salt)
        {
            // True only if a row had this user name; must_change_password makes MustChangePassword
            // report true until Update sets a password.
            using (IDbConnection c = Db.Open())
                return c.Execute("UPDATE users SET password_hash = @hash, password_salt = @salt, must_change_password = 1 WHERE user_name = @userName",
                    new { userName, hash, salt }) > 0;
        }

        private static Tuple<byte[], byte[]> NewHash(string secret)
        {
            var salt = new byte[16];
            // A fresh salt per secret makes the same PIN hash differently for two users, which is
            // why PinOwner must hash once per row.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return Tuple.Create(Hash(secret, salt), salt);
        }

        public static byte[] Hash(string secret, byte[] salt)
        {
            // Bytes passed to ApplyPasswordHash must come from this same derivation, or
            // VerifyPassword will not accept the password.
            using (var kdf = new Rfc2898DeriveBytes(secret, salt, Iterations, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }
    }
}
