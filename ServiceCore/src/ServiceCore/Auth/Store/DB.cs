/*
 * Authenticates callers and keeps one cached DB object per login, holding an Entity Framework
 * context, the login row and its role sets. GenContext checks credentials against a shared
 * context, or against fixed credentials in XML mode. Under the static lock it then reuses or
 * builds the cached DB, refreshes its access time and stores it in the current WCF operation's
 * items, where Current reads it later. Expired entries are swept during GenContext, and
 * CurrentDrop or DropOtherContext evict one entry. The static configuration fields and CheckSub
 * must be set before the first GenContext call, because the role table is synchronized only when
 * the shared context is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Runtime.CompilerServices;
using System.Net;
using System.Security.Cryptography;

namespace ServiceCore.Auth.Store
{
    /// <summary>
    /// Role identifiers; each value is kept equal to an auth_RoleType row ID whose Name
    /// RolesModifyInDb forces to the member name.
    /// </summary>
    public enum Check
    {
        Admin           = 1,
        User            = 2,
    }

    public class DB
    {
        /// <summary>
        /// Cache of live contexts keyed by upper-cased login, so logins differing only in case
        /// share one entry; it is read and changed only while syncAll is held.
        /// </summary>
        static Dictionary<string, DB> usersContexts = new Dictionary<string, DB>();
        /// <summary>
        /// Shared context for credential checks and the role table sync; it is created by the first
        /// GenContext(Login, Pass) outside XML mode and then kept.
        /// </summary>
        static ServiceEntities contextAll;
        static object syncAll = new object();

        /// <summary>
        /// Time of the last expiry sweep, which lets CleanExpired sweep at most about once a
        /// minute.
        /// </summary>
        static DateTime lastContextClean = DateTime.Now;

        #region Expired
        const int CONTEXT_EXPIRED_CHECK_PERIOD_MINUTES  = 1;     //максимальное время в минутах между проверками на устаревание контекстов
        const int CONTEXT_EXPIRED_MINUTES               = 5;    //Сколько минут контекст не используется

        /// <summary>
        /// Starts at MinValue, so an instance that Update never touched counts as expired.
        /// </summary>
        public DateTime lastAccess = DateTime.MinValue;

        public bool IsExpired
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // Strictly greater than: idle since 10:00, this gives 5.0 at 10:05 and is not
                // expired, but 5.5 at 10:05:30 and is expired.
                return (DateTime.Now - lastAccess).TotalMinutes > CONTEXT_EXPIRED_MINUTES;
            }
        }
        #endregion

        public static DB Current
        {
            get
            {
                // Returns the DB that GenContext stored for this WCF operation, or null after
                // CurrentDrop stored null; the key must already exist, because the dictionary
                // indexer throws on a missing key.
                return WcfContext.Current.Items["context"] as DB;
            }
        }

        //Удаляет контекст из хаша
        public static void CurrentDrop()
        {
            // Locks syncAll, then the instance, the same order GenContext follows when it calls
            // the synchronized Update.
            lock (syncAll)
            {
                DB Context = WcfContext.Current.Items["context"] as DB;
                if (Context == null) return;

                // Clearing the item first makes any later Current call in this operation return
                // null.
                WcfContext.Current.Items["context"] = null;

                lock (Context)
                {
                    // In XML mode the DB has no user row, so the cache key is rebuilt from
                    // XmlLogin.
                    var login = IsXmlMode ? XmlLogin.ToUpper() : Context.user.Login.ToUpper();

                    if (usersContexts.ContainsKey(login)) usersContexts.Remove(login);
                }
            }
        }

        //Принудительно удаляет стороннего пользователя
        public static void DropOtherContext(string Login)
        {
            // The next GenContext for this login builds a fresh DB, which reloads the login row
            // and roles; an operation already holding the old instance keeps using it.
            lock (syncAll)
            {
                var login = Login.ToUpper();

                if (!usersContexts.ContainsKey(login)) return;

                usersContexts.Remove(login);
            }
        }

        //RoleType в БД можно модифицировать. Если тайте модификации совместимы с текущим кодом, то этот код их принудительно синхронизирует. Модификация с изменением значений тоже защищена, но вызоветт Exception
        static void RolesModifyInDb()
        {
            // Set on any rewrite, removal or addition, so SaveChanges runs once at the end and
            // only when something changed.
            bool modify = false;

            var checkVals = new Dictionary<int, Check>();

            var allRoles = contextAll.auth_RoleType.ToList();
            // An empty table is left as it is, and no rows are added in that case.
            if (allRoles.Count == 0) return;

            var dbDict = allRoles.ToDictionary(r => r.ID);

            // Maps each enum number to its member (1 to Admin, 2 to User) so rows can be matched
            // by ID.
            foreach (Check c in Enum.GetValues(typeof(Check))) checkVals[(int)c] = c;

            foreach (var dbRole in dbDict.Values)
            {
                if (checkVals.ContainsKey(dbRole.ID))
                {
                    var incompatibleName = dbRole.Name != checkVals[dbRole.ID].ToString();
                    // Compatible only when membership in CheckSub agrees with HasSubtype being 1.
                    var incompatibleSub  = !(CheckSub.Contains(checkVals[dbRole.ID]) == (dbRole.HasSubtype == 1));

                    if (incompatibleName | incompatibleSub) 
                    {
                        modify = true;

                        dbRole.Name         = checkVals[dbRole.ID].ToString();
                        // Rewritten rows get 1 for roles in CheckSub and -1 otherwise, the
                        // encoding LoadRoles reads.
                        dbRole.HasSubtype   = CheckSub.Contains(checkVals[dbRole.ID]) ? 1 : -1;
                    }
                }
                else
                {
                    modify = true;

                    // Rows whose ID is no Check value are deleted. Example: rows 1 "Admin" and 3
                    // with CheckSub empty end with row 3 removed, row 2 added as "User" with
                    // HasSubtype -1, and one SaveChanges.
                    contextAll.auth_RoleType.Remove(dbRole);
                }
            }

            if (checkVals.Keys.Any(r => !dbDict.ContainsKey(r)))
            {
                modify = true;

                foreach (int r in checkVals.Keys.Where(r => !dbDict.ContainsKey(r)))
                {
                    contextAll.auth_RoleType.Add(new auth_RoleType() { ID = r, Name = checkVals[r].ToString(), HasSubtype = CheckSub.Contains(checkVals[r]) ? 1 : -1 });
                }
            }

            if (modify)
                contextAll.SaveChanges();
        }


        //Автоматически создает контекст, устаревшие и ненужные контексты удаляются
        public static DB GenContext(string Login, string Pass)
        {
            // Upper-casing makes both the cache key and the credential lookup case-insensitive.
            var login = Login.ToUpper();

            lock (syncAll)
            {
                // The shared context is created and the role sync runs once, on the first call
                // outside XML mode.
                if (contextAll == null && !IsXmlMode)
                {
                    contextAll = new ServiceEntities(ConnStr);
                    RolesModifyInDb();
                }

                CleanExpired();

                // Failed credentials return null without touching the cache or the operation
                // items.
                if (!checkUser(login, Pass))
                {
                    return null;
                }

                if (!usersContexts.ContainsKey(login))
                {
                    // The constructor loads the login and roles and throws KeyNotFoundException if
                    // the row is gone, which leaves the cache unchanged.
                    usersContexts[login] = new DB(login);
                }

                var Context = usersContexts[login];
                Context.Update();       //Increment use time

                // Storing it here lets Current and CurrentDrop find this instance for the rest of
                // the operation.
                WcfContext.Current.Items["context"] = Context;

                return Context;
            }
        }

        /// <summary>
        /// Same caching and storing as the overload above, without a credential check or
        /// shared-context setup; in database mode only the constructor's lookup requires the login
        /// to exist.
        /// </summary>
        public static DB GenContext(string Login)
        {
            var login = Login.ToUpper();

            lock (syncAll)
            {
                CleanExpired();

                if (!usersContexts.ContainsKey(login))
                {
                    usersContexts[login] = new DB(login);
                }

                var Context = usersContexts[login];
                Context.Update();       //Increment use time

                WcfContext.Current.Items["context"] = Context;

                return Context;
            }
        }

        //Удаляет устаревшие контексты
        static void CleanExpired()
        {
            // Callers must hold syncAll. Example: with the last sweep at 10:00, a call at 10:00:50
            // skips and a call at 10:01:10 sweeps.
            if ((DateTime.Now - lastContextClean).TotalMinutes > CONTEXT_EXPIRED_CHECK_PERIOD_MINUTES)
            {
                var forDelList = new HashSet<string>();

                foreach (var login in usersContexts.Keys) if (usersContexts[login].IsExpired) forDelList.Add(login);
                // Keys are collected first because removing entries while enumerating Keys would
                // break the enumeration; entity is null in XML mode, hence the conditional
                // Dispose.
                foreach (var login in forDelList)          { usersContexts[login].entity?.Dispose(); usersContexts.Remove(login); }

                lastContextClean = DateTime.Now;
            }
        }

        //Генерация хеша
        private static string GetMD5(string DATA)
        {
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter yields uppercase hex pairs joined by dashes, so removing the dashes
                // leaves 32 uppercase hex characters.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(DATA));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        private static bool ValidateUserInternal(auth_Login user, string password)
        {
            // The salt is prepended, so salt "ab" and password "x" hash "abx"; the comparison is
            // case-sensitive, so PassMD5 must be stored as uppercase hex to match.
            if (user == null) return false;
            //Get the salt
            string salt     = user.PassSalt;

            //Calculate the expected hash
            string expected = GetMD5(salt + password);

            //Compare the hash
            return string.Compare(expected, user.PassMD5) == 0;
        }

        private static bool checkUser(string LoginUpper, string Pass)
        {
            // Both login sides are upper-cased, so the login matches case-insensitively, while the
            // password must match exactly.
            if (IsXmlMode) return LoginUpper == XmlLogin.ToUpper() && Pass == XmlPass;

            var user = contextAll.auth_Login.FirstOrDefault(x => x.Login.ToUpper() == LoginUpper);
            if (user == null) return false;

            // contextAll lives as long as the process and would otherwise return its already
            // tracked copy of the row, so Reload fetches the current hash, salt and Expired
            // values.
            contextAll.Entry(user).Reload();

            //Проверяем не устарел ли пароль
            if (DateTime.Now >= user.Expired) return false;

            // Reached only while Expired is still in the future; the salted hash then decides.
            return ValidateUserInternal(user, Pass);
        }
        //Данные конкретного контекста
        public ServiceEntities                              entity;
        public auth_Login                                   user;
        /// <summary>
        /// Role ID mapped to the allowed sub IDs, for role types whose HasSubtype is not -1.
        /// </summary>
        public Dictionary<int, HashSet<int>>                SubRoles;
        /// <summary>
        /// IDs of held roles whose type has HasSubtype -1.
        /// </summary>
        public HashSet<int>                                 Roles;
        public static string                                ConnStr;
        /// <summary>
        /// When true, only the XmlLogin/XmlPass pair is accepted, and every DB is given all Check
        /// roles without any database access.
        /// </summary>
        public static bool                                  IsXmlMode;
        public static string                                XmlLogin;
        public static string                                XmlPass;
        public static HashSet<Check>                        CheckSub = new HashSet<Check>(); //типы ролей с подротипами, с ними UI будет работать иначе.
        //-------------------
        DB(string LoginUpper)
        {
            // XML mode grants every Check value as a plain role and no sub roles; entity and user
            // stay null, and lastAccess is left for Update to set.
            if (IsXmlMode)
            {
                Roles = new HashSet<int>(Enum.GetValues(typeof(Check)).Cast<int>());
                SubRoles = new Dictionary<int, HashSet<int>>();
            }
            else
            {
                entity = new ServiceEntities(ConnStr);
                user = entity.auth_Login.FirstOrDefault(l => l.Login.ToUpper() == LoginUpper);
                // The new context is disposed before throwing, so a missing login leaves no
                // context open.
                if (user == null) { entity.Dispose(); throw new KeyNotFoundException("Login not exist"); }

                lastAccess = DateTime.Now;

                LoadRoles();
            }
        }

        /// <summary>
        /// Synchronized on this instance, so this write and the read in IsExpired do not
        /// interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Update()
        {
            lastAccess = DateTime.Now;
        }

        //Проверка прав с указанием подтипа
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckSubRole(Check RoleID, int SubID)
        {
            // A SubID of 0 always passes; any other value must be listed for that role. With
            // SubRoles {1: {5}}, (Admin, 5) passes, while (Admin, 6) and (User, 5) throw with the
            // message "Unauthorized".
            if (SubID != 0 && (!SubRoles.ContainsKey((int)RoleID) || !SubRoles[(int)RoleID].Contains(SubID))) throw new Exception(HttpStatusCode.Unauthorized.ToString());
        }
        //Проверка без учета подтипа
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckRole(Check role)
        {
            // Roles in CheckSub can only be checked through CheckSubRole; asking here throws with
            // the message "InternalServerError" instead of "Unauthorized".
            if (CheckSub.Contains(role)) throw new Exception(HttpStatusCode.InternalServerError.ToString());
            if (!Roles.Contains((int)role)) throw new Exception(HttpStatusCode.Unauthorized.ToString());
        }

        //Получения ролей из контекста БД
        void LoadRoles()
        {
            Roles = new HashSet<int>();

            foreach (var r in user.auth_LoginRoles)
            {
                if (r.auth_RoleType.HasSubtype == -1) Roles.Add(r.RoleTypeID);
            }

            SubRoles = new Dictionary<int, HashSet<int>>();

            foreach (var r in user.auth_LoginRoles)
            {
                // Subtyped entries with RoleSubID -1 land in neither set. Example: an entry for
                // role 1 (type -1) and an entry for role 2 with sub 7 (type 1) give Roles {1} and
                // SubRoles {2: {7}}.
                if (r.auth_RoleType.HasSubtype != -1 && r.RoleSubID != -1)
                {
                    if (!SubRoles.ContainsKey(r.RoleTypeID)) SubRoles[r.RoleTypeID] = new HashSet<int>();
                    SubRoles[r.RoleTypeID].Add(r.RoleSubID);
                }
            }
        }
    }
}
