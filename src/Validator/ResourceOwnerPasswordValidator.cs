/*
 * Authenticates password-grant token requests against a SQL Server user table and records the
 * caller's appid/openid link. ValidateAsync reads unionid, appid and openid from the raw request.
 * ValidUser then checks or creates the user and inserts or updates the link row inside one
 * transaction. The outcome is either an invalid_grant error or a subject whose claims
 * ProfileService copies into the token. Each call opens its own connection, so the only state
 * shared across requests is the injected configuration.
 */
using Dapper;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace OAuthBussiness.Validator
{
    public class ResourceOwnerPasswordValidator : IResourceOwnerPasswordValidator
    {
        /// <summary>
        /// Provides the connection string under the key DBConnection:Unified.
        /// </summary>
        IConfiguration Configuration;

        public ResourceOwnerPasswordValidator(IConfiguration configration)
        {
            Configuration = configration;
        }

        public async Task ValidateAsync(ResourceOwnerPasswordValidationContext context)
        {
            // A missing form field becomes an empty string rather than null. An empty appid or
            // openid later makes IsWeiXin false, which fails the request.
            string unionid = context.Request.Raw.AllKeys.Contains("unionid") ? context.Request.Raw.Get("unionid") : "";
            string appid = context.Request.Raw.AllKeys.Contains("appid") ? context.Request.Raw.Get("appid") : "";
            string openid = context.Request.Raw.AllKeys.Contains("openid") ? context.Request.Raw.Get("openid") : "";

            User user;
            // The UserName sent by the client is treated as the mobile number.
            if((user = await ValidUser(new User
            {
                Mobile = context.UserName,
                Password = context.Password,
                UnionId = unionid,
                AppId = appid,
                OpenId = openid
            })) == null)
            {
                // Entries in this dictionary are merged into the JSON error response next to error
                // and error_description.
                Dictionary<string, object> customResponse = new Dictionary<string, object>
                {
                    {"code", 0},
                    {"msg", "身份认证失败" },
                    {"data", null },
                };

                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "invalid custom credential", customResponse);
                return;
            }

            Dictionary<string, object> reponse = new Dictionary<string, object>
            {
                {"code", 200},
                {"msg", "身份认证成功" },
                {"data", null },
            };

            // The subject id becomes user.Id and "pwd" is recorded as the authentication method.
            // The claims listed here end up in the token through ProfileService. All four role
            // claims are added for every user, whichever client asked. The success dictionary is
            // merged into the token response body.
            context.Result = new GrantValidationResult(user.Id, "pwd",
                new List<Claim> {
                    new Claim("role", "wuye"),
                    new Claim("role", "shop"),
                    new Claim("role", "service"),
                    new Claim("role", "dichan"),
                    new Claim("phone_number_verified", user.Mobile),
                    new Claim("id", user.Id),
                    new Claim("unionid", user.UnionId),
                    new Claim("appid", user.AppId),
                    new Claim("openid", user.OpenId)
                }
            , "local", reponse);
        }

        /// <summary>
        /// Returns the stored user only when the request carries appid and openid, the mobile
        /// matches a non-deleted row (one is created if none exists), and the password equals the
        /// stored Pwd. Any other outcome returns null. The transaction is rolled back on every null
        /// return and on any exception.
        /// </summary>
        public async Task<User> ValidUser(User user)
        {
            using(IDbConnection connection = new SqlConnection(Configuration["DBConnection:Unified"]))
            {
                connection.Open();

                // One transaction covers the lookup, the possible insert and the link update, so a
                // failed password check leaves neither a new user row nor a link row behind.
                IDbTransaction transaction = connection.BeginTransaction();

                try
                {
                    if(!user.IsWeiXin())
                    {
                        transaction.Rollback();
                        return null;
                    }

                    // ISNULL(IsDelete,0) = 0 treats a NULL flag as not deleted. Only the first
                    // matching row is used if a mobile appears more than once.
                    User dbUser = connection.QueryFirstOrDefault<User>(@"SELECT Id, Mobile, Pwd FROM Tb_User WHERE ISNULL(IsDelete,0) = 0 AND Mobile = @Mobile"
                        , new { Mobile = user.Mobile }, transaction);

                    // An unknown mobile is registered on the spot with the supplied password, so a
                    // first login with appid and openid always creates an account.
                    if (dbUser == null)
                    {
                        string id = Guid.NewGuid().ToString();
                        if (connection.Execute(@"INSERT INTO Tb_User(Id, Mobile, Pwd) VALUES(@Id, @Mobile, @Pwd)", new { Id = id, Mobile = user.Mobile, Pwd = user.Password }, transaction) <= 0)
                        {
                            transaction.Rollback();
                            return null;
                        }

                        // Reads the row back so dbUser has the same shape as in the existing-user
                        // path.
                        dbUser = connection.QueryFirstOrDefault<User>(@"SELECT Id, Mobile, Pwd FROM Tb_User WHERE ISNULL(IsDelete,0) = 0 AND Mobile = @Mobile"
                        , new { Mobile = user.Mobile }, transaction);

                        if (dbUser == null)
                        {
                            transaction.Rollback();
                            return null;
                        }
                    }

                    // The password is compared as an exact, case-sensitive string against the Pwd
                    // column.
                    if (dbUser.Pwd != user.Password)
                    {
                        transaction.Rollback();
                        return null;
                    }

                    // Copies the request's ids onto dbUser so they are stored in the link table
                    // and returned for the claims.
                    dbUser.UnionId = user.UnionId;
                    dbUser.AppId = user.AppId;
                    dbUser.OpenId = user.OpenId;

                    // A link row is keyed by appid, openid and user id together. If the same
                    // openid is used by another user, that user gets a separate row.
                    if(connection.QueryFirstOrDefault<int>(@"SELECT COUNT(1) FROM Tb_User_Wx WHERE AppId = @AppId AND OpenId = @OpenId AND UserId = @UserId"
                        , new { AppId = dbUser.AppId, OpenId = dbUser.OpenId, UserId = dbUser.Id }, transaction) <= 0)
                    {
                        connection.Execute(@"INSERT INTO Tb_User_Wx(UserId,UnionId,AppId,OpenId) VALUES(@UserId,@UnionId,@AppId,@OpenId)"
                            , new { UserId = dbUser.Id, UnionId = dbUser.UnionId, AppId = dbUser.AppId, OpenId = dbUser.OpenId }, transaction);
                    }
                    else
                    {
                        // An existing link only has its UnionId refreshed, so the latest value
                        // sent wins.
                        connection.Execute(@"UPDATE Tb_User_Wx SET UnionId = @UnionId WHERE AppId = @AppId AND OpenId = @OpenId AND UserId = @UserId"
                            , new { UnionId = dbUser.UnionId, AppId = dbUser.AppId, OpenId = dbUser.OpenId, UserId = dbUser.Id }, transaction);
                    }

                    // Commit happens only after the link row is written, so a new user and its
                    // link are saved together.
                    transaction.Commit();

                    return dbUser;
                }
                catch(Exception e)
                {
                    // Rolls back and rethrows, so a database error reaches IdentityServer as an
                    // exception rather than as a failed grant.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        private string MD5(string input)
        {
            using(System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                // Produces uppercase hex without separators. A hash shown by BitConverter as
                // "0A-1B-…" becomes "0A1B…", giving 32 characters for the 16-byte digest.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
            }
        }

        /// <summary>
        /// Carries request input and database rows alike. Password holds the password sent by the
        /// client, and Pwd holds the stored value that Dapper maps from the query.
        /// </summary>
        public class User
        {
            public string Id { get; set; }

            public string Mobile { get; set; }

            public string Password { get; set; }

            public string Pwd { get; set; }

            public string UnionId { get; set; }

            public string AppId { get; set; }

            public string OpenId { get; set; }

            /// <summary>
            /// True only when AppId and OpenId are both non-empty. UnionId is not required. For
            /// example, AppId "x" with OpenId "" gives false.
            /// </summary>
            public bool IsWeiXin()
            {
                return !string.IsNullOrEmpty(AppId) && !string.IsNullOrEmpty(OpenId);
            }
        }
    }
}
