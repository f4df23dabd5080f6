/*
 * Signs a user in against a token service over HTTP and keeps the returned ID token and its claims
 * in memory. It can also keep a refresh token in the Windows Credential Manager, so a later
 * session can sign in without a password. LoginAsync posts a username and password, and the
 * refresh path exchanges the stored refresh token. Both pass the JSON reply to
 * SaveTokenAndUpdateCredentialManager, which decodes and checks the JWT through ValidateToken,
 * builds the ClaimsPrincipal and sets it on the current thread. GetTokenAsync returns the cached
 * token while it is current and otherwise falls back to the stored credential;
 * GetDelegatedTokenAsync builds on it to get per-app tokens. The bearer token, principal and
 * delegated-token cache are shared instance state, and Logout clears all three.
 */
namespace IxsaLia.Login
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Claims;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using JWT.Builder;
    using CredentialManagement;
    using System.IdentityModel.Tokens;
    using System.IdentityModel.Tokens.Jwt;
    using System.Diagnostics;

    public class LoginClient
    {
        private readonly string _clientId;
        private readonly string _connection;
        private readonly string _credentialName;
        private readonly string _secret;
        /// <summary>
        /// When true, login asks for the offline_access scope and writes the returned refresh token
        /// to the credential store, and Logout deletes that stored credential.
        /// </summary>
        private readonly bool _storeToken;
        private readonly string _baseUrl;


        /// <summary>
        /// Order is priority: ClaimsFromJwt copies the first of these that is present into the
        /// standard name claim, so "name" wins over "email", and so on.
        /// </summary>
        private static readonly string[] ClaimTypesForUserName = new string[] { "name", "email", "user_id", "sub" };
        /// <summary>
        /// Dropped only after the name claim is chosen, so "sub" can still supply the name even
        /// though it is excluded itself.
        /// </summary>
        private static readonly string[] ClaimsToExclude = new string[] { "iss", "sub", "aud", "exp", "iat", "identities" };

        /// <summary>
        /// Raw ID token from the last successful save; null before any save and empty after
        /// ClearStoredToken.
        /// </summary>
        string _bearerToken;
        /// <summary>
        /// Cache of delegated ID tokens keyed by target app id; each entry is checked for expiry
        /// before reuse.
        /// </summary>
        Dictionary<string, string> _delegatedTokens { get; set; }
        private bool _showTrace { get; set; }

        private const string NameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        private const string RoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
        private const string ActorClaimType = "http://schemas.xmlsoap.org/ws/2009/09/identity/claims/actor";
        private const string DefaultIssuer = "LOCAL AUTHORITY";
        private const string StringClaimValueType = "http://www.w3.org/2001/XMLSchema#string";

        public bool LoggedIn
        {
            get
            {
                // A principal exists only after a successful save; service error replies and
                // Logout set it back to null.
                if (ClaimsPrincipal?.Identity == null)
                {
                    return false;
                }

                // The token is checked as well, because the principal itself does not track
                // expiry.
                if (!IsTokenStillCurrent(this._bearerToken))
                {
                    return false;
                }

                // True only while the identity has a non-empty authentication type, which
                // ClaimsIdentityFromJwt always gives it.
                return ClaimsPrincipal.Identity.IsAuthenticated;
            }
        }

        /// <summary>
        /// Set in SaveTokenAndUpdateCredentialManager; StoreUserDetailsInCredentialManager reads
        /// Email from it, so it must be assigned first.
        /// </summary>
        private ClaimsPrincipal ClaimsPrincipal { get; set; }

        private string Email
        {
            get
            {
                // Passing false reads the raw string of the first "email" claim with no JSON
                // parsing; the result is null when there is no principal or no such claim.
                return GetClaimValue<string>("email", false);
            }
        }

        public LoginClient(string clientId, string connection, string credentialName, string secret = "", bool storeToken = true, string baseUrl = "https://ixsalia.auth0.com", bool showTrace = false)
        {
            // ServicePointManager is static, so this sets TLS 1.2 for every connection in the
            // process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _clientId = clientId;
            _connection = connection;
            _credentialName = credentialName;
            _secret = secret;
            _storeToken = storeToken;
            _baseUrl = baseUrl;
            _delegatedTokens = new Dictionary<string, string>();
            _showTrace = showTrace;
        }

        /// <summary>Logs user in with provided credentials and if successful stores token into memory and into Windows Credential Manager</summary>
        public async Task<bool> LoginAsync(string username, string password)
        {
            // The device name is sent only when tokens are stored, since that is the only case
            // where the refresh token from the reply is kept.
            var loginRequest = new
            {
                client_id = _clientId,
                connection = _connection,
                scope = "openid profile" + (_storeToken ? " offline_access" : ""),
                device = _storeToken ? Environment.MachineName : "",
                username = username,
                password = password
            };

            //authenticate
            var result = await GetJTokenFromService(loginRequest, _baseUrl + "/oauth/ro").ConfigureAwait(false);

            // A null reply makes the save return false without throwing, while an invalid or
            // expired token throws from ValidateToken and lands in the catch below.
            try
            {
                SaveTokenAndUpdateCredentialManager(result, _storeToken);
                // Returns LoggedIn rather than the save result, so the answer reflects the
                // principal and token as they stand after the save.
                return LoggedIn;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Will attempt transparent login using the Windows Credential Manager and auth0 delegated api call</summary>
        public async Task<bool> AttemptLoginAsync()
        {
            try
            {
                // Exceptions from ValidateToken on the refresh path reach here, so this method
                // reports failure as false instead of throwing.
                await GetTokenAsync().ConfigureAwait(false);
                return LoggedIn;
            }
            catch(Exception e)
            {
                Log("Error attempting login: " + e.Message);
                return false;
            }
        }

        /// <summary>Returns stored JWT token, or first tries to authenticate using Windows Credential Manager and auth0 delegation api call</summary>
        public async Task<string> GetTokenAsync()
        {
            // Traced: with a non-empty token, a current token is returned. With an empty token,
            // IsTokenStillCurrent is false whatever _storeToken is, so every other case goes to
            // the credential store.
            if (!(_storeToken && string.IsNullOrEmpty(this._bearerToken)) && IsTokenStillCurrent(this._bearerToken))
            {
                Log("Returning existing token.");
                return this._bearerToken;
            }

            //need to fetch access token from store
            return await UpdateBearerTokenInstanceVariableFromCredentialManagersRefreshToken().ConfigureAwait(false)
                    ? this._bearerToken
                    : string.Empty;
        }

        private async Task<bool> UpdateBearerTokenInstanceVariableFromCredentialManagersRefreshToken()
        {
            //this method requires that we have cached tokens, and will use the refresh_token to get a new id_token which will be stored in memory
            // _bearerToken, without this we cannot login transparently.

            var credential = new Credential { Target = _credentialName };
            // With no stored credential there is nothing to exchange, so no network call is made.
            if (!credential.Exists())
            {
                return false;
            }

            Log("Found stored credentials, attempting login with these.");

            // Load fills Password, which holds the refresh token written by
            // StoreUserDetailsInCredentialManager.
            credential.Load(); //refresh set username and password

            // The stored refresh token goes to the delegation endpoint with a JWT-bearer grant to
            // get a fresh ID token.
            var refreshRequest = new
            {
                client_id = _clientId,
                grant_type = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                refresh_token = credential.Password,
                scope = "openid profile",
                target = "app"
            };

            // authenticate
            var result = await GetJTokenFromService(refreshRequest, _baseUrl + "/delegation").ConfigureAwait(false);

            //save the return id token as the stored id token for future requests
            return SaveTokenAndUpdateCredentialManager(result, false);
        }

        /// <summary>
        /// Returns a delegated token, i.e. an id token for another API
        /// The token delegation only applies to APIs made by the same client group, i.e. use the
        /// Central Team SSO App group to delegate tokens between our trusted clients.
        /// </summary>
        /// <param name="targetAppId">The ID of the app to target. This is the client ID of the app, can can be found in applications under settings</param>
        /// <returns>JWT token</returns>
        public async Task<string> GetDelegatedTokenAsync(string targetAppId)
        {
            // A null or empty id is rejected before the cache lookup, because Dictionary lookups
            // throw on a null key.
            if (string.IsNullOrEmpty(targetAppId))
            {
                throw new ArgumentException("No targetAppId, you must delegate to a target app.");
            }

            string delegatedToken;
            // On a miss, delegatedToken stays null, and IsTokenStillCurrent treats null as not
            // current.
            _delegatedTokens.TryGetValue(targetAppId, out delegatedToken);
            if (IsTokenStillCurrent(delegatedToken))
            {
                return delegatedToken;
            }

            //use the main loginClient to get the bearer token (id_token or ValidToken)
            await this.GetTokenAsync();

            // The result of GetTokenAsync is not used; the field is checked directly, and it is
            // empty when neither the cache nor the stored credential produced a token.
            if (string.IsNullOrEmpty(this._bearerToken))
            {
                throw new ArgumentException("No token available, please login first.");
            }

            var requestObject = new
            {
                client_id = this._clientId,
                grant_type = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                id_token = this._bearerToken,
                target = targetAppId,
                scope = "openid profile",
                api_type = "app",
            };

            // A failed call (null reply) and a reply without id_token both end in this exception.
            delegatedToken = (await GetJTokenFromService(requestObject, this._baseUrl + "/delegation").ConfigureAwait(false))?.Value<string>("id_token")
                ?? throw new InvalidOperationException("No delegated token returned for " + targetAppId + ".");

            //Remove any current
            _delegatedTokens.Remove(targetAppId);
            // The Remove just above avoids the duplicate-key exception that Add throws when an
            // expired entry is replaced.
            _delegatedTokens.Add(targetAppId, delegatedToken);

            return delegatedToken;
        }

        /// <summary>Logs the client out by removing the stored credentials and deletes the caches token, calling GetTokenAsync should not be valid after this.</summary>
        public void Logout()
        {
            // The credential is deleted first, so a later GetTokenAsync finds nothing in the store
            // and returns an empty string.
            ClearStoredToken();
            ClearUserDetails();
            _delegatedTokens.Clear();
        }

        /// <summary>
        /// Clear the stored token, make this valid if you want to force a login attempt
        /// </summary>
        private void ClearStoredToken()
        {
            // Without storage the credential is left alone; only the in-memory token is cleared.
            if (_storeToken)
            {
                var credential = new Credential { Target = _credentialName };
                if (credential.Exists())
                {
                    credential.Delete();
                }
            }
            _bearerToken = string.Empty;
        }
        private void ClearUserDetails()
        {
            ClaimsPrincipal = null;
        }

        private bool SaveTokenAndUpdateCredentialManager(JToken token, bool hasRefreshToken = false)
        {
            // Null is what GetJTokenFromService returns on any failure, so a failed call leaves
            // the current token and principal as they were.
            if (token == null)
            {
                return false;
            }

            //Save as field in instance
            var idToken = token.Value<string>("id_token");

            Log("Storing token in memory and setting Claims Principal");
            // ValidateToken throws on a bad signature, expiry or issuer; in that case neither the
            // principal nor the bearer token below is changed.
            ClaimsPrincipal = ValidateToken(idToken);
            // The principal is also published on the current thread, so code reading
            // Thread.CurrentPrincipal sees the signed-in user.
            Thread.CurrentPrincipal = ClaimsPrincipal;

            this._bearerToken = idToken;

            // The refresh path passes false so it never overwrites the stored refresh token with a
            // reply that may not contain one.
            if (!hasRefreshToken)
            {
                return true;
            }
            return StoreUserDetailsInCredentialManager(token);
        }
        private bool StoreUserDetailsInCredentialManager(JToken token)
        {
            try
            {
                //Save as field in CredentialManager
                Log("Storing token in credential manager");
                // A reply without refresh_token stores an empty password, and a later refresh
                // attempt would then send an empty token.
                var refreshToken = token.Value<string>("refresh_token") ?? string.Empty;

                var credential = new Credential { Target = _credentialName };
                // A new entry gets local-computer persistence and the generic type; an existing
                // one keeps its settings and only its username and password change.
                if (!credential.Exists())
                {
                    credential.PersistanceType = PersistanceType.LocalComputer;
                    credential.Type = CredentialType.Generic;
                    credential.Username = this.Email;
                    credential.Password = refreshToken;
                    return credential.Save();
                }

                credential.Load();
                credential.Username = this.Email;
                credential.Password = refreshToken;
                return credential.Save();

            }
            catch
            {
                return false;
            }
        }

        private async Task<JToken> GetJTokenFromService(object bodyObj, string url)
        {
            // A fresh HttpClient is created and disposed on every call.
            HttpClient client = new HttpClient();
            JToken token;

            try
            {
                var data = new StringContent(JsonConvert.SerializeObject(bodyObj), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, data).ConfigureAwait(false);
                var jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Non-success HTTP statuses do not throw here; the body is parsed anyway, and its
                // "error" field is checked below.
                token = JToken.Parse(jsonString);
            }
            catch (Exception e)
            {
                // Network failures and bodies that are not JSON both end here and return null.
                Log("Api call error, " + e.Message);
                //probaly a 403(ish) refused...
                return null;
            }
            finally
            {
                client.Dispose();
            }

            var errorMessage = token.Value<string>("error");
            if (string.IsNullOrEmpty(errorMessage))
            {
                return token;
            }

            // Replies carrying an "error" field clear only the principal, which makes LoggedIn
            // false while the cached token and credential stay.
            Log("Api call error, " + token.Value<string>("error"));
            //probaly a 403(ish) refused..., either way you should assume the token is not valid, and clear the stored settings.
            ClearUserDetails(); //dont clear token as that will cause a recursive loop
            return null;
        }

        private T GetClaimValue<T>(string type, bool isCentralSubClaim = true)
        {
            // For isCentralSubClaim true, type is a dotted path whose first part names a claim
            // holding JSON, as the "CentralSub" claim built in ClaimsFromJwt does.
            var returnTypeT = typeof(T);

            if (ClaimsPrincipal == null)
            {
                return default(T);
            }

            if (ClaimsPrincipal.Claims == null)
            {
                return default(T);
            }

            // Example: "CentralSub.a.b" splits into ["CentralSub","a","b"]; a plain name like
            // "email" gives a single element.
            var elements = type.Split('.');

            try
            {
                object value = ClaimsPrincipal.Claims.FirstOrDefault(c => c.Type == elements[0])?.Value;
                // Non-JSON claims are converted straight from the string; a failed conversion here
                // is caught by the outer catch and gives default(T).
                if (!isCentralSubClaim)
                {
                    return (T)Convert.ChangeType(value, returnTypeT);
                }

                if (elements.Any() && value != null)
                {
                    var jObject = JObject.Parse(value.ToString());
                    // For ["CentralSub","a","b"] the loop runs once (i = 1): if "a" exists, its
                    // object becomes the current one, and the break stops any further descent.
                    for (int i = 1; i <= elements.Count() - 2; i++)
                    {
                        if (jObject.TryGetValue(elements[i], StringComparison.CurrentCulture, out JToken o))
                        {
                            jObject = JObject.Parse(o.ToString());
                            break;
                        }
                    }

                    // The last path element is then read from the current object; a missing key
                    // gives null and so default(T).
                    value = jObject?.GetValue(elements[elements.Count() - 1]);
                }

                if (value == null)
                {
                    return default(T);
                }

                try
                {
                    // Convert.ChangeType needs the value to support conversion to T; a failed cast
                    // yields default(T) instead of an exception.
                    return (T)Convert.ChangeType(value, returnTypeT);
                }
                catch (InvalidCastException)
                {
                    return default(T);
                }
            }
            catch
            {
                return default(T);
            }
        }

        private ClaimsPrincipal ValidateToken(string token, bool checkExpiration = true)
        {
            //Attempt to validate the token using the client secert;
            //verify the signature matches the decoded header and payload
            //verify exp claim
            //return the claims principal

            Dictionary<string, object> claims;
            // The secret is URL-safe Base64, so '-' and '_' become '+' and '/' before decoding;
            // for example "ab-_" becomes "ab+/".
            try
            {
                //Support client secret which is provided from Auth0 as Base64 and including - and _ characters
                string secret = this._secret.Replace('-', '+').Replace('_', '/');
                claims = string.IsNullOrEmpty(secret)
                    ? JwtBuilder.Create()
                        .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm()) // symmetric
                        .WithVerifySignature(false)
                        .Decode<Dictionary<string, object>>(token)
                    : JwtBuilder.Create()
                        .WithAlgorithm(new JWT.Algorithms.HMACSHA256Algorithm()) // symmetric
                        .WithSecret(Convert.FromBase64String(secret))
                        .MustVerifySignature()
                        .Decode<Dictionary<string, object>>(token);
            }
            catch (Exception)
            {
                // Any decode or signature failure becomes this single exception type, which the
                // callers of SaveTokenAndUpdateCredentialManager see.
                throw new SecurityTokenValidationException("Invalid Token returned, did not parse successfully with provided secret");
            }

            // Unlike IsTokenStillCurrent, there is no grace period here: a token is refused once
            // its expiry is at or before now.
            if (checkExpiration && claims.TryGetValue("exp", out object value))
            {
                // exp is Unix seconds; for example 3600 becomes one hour after the epoch.
                var validTo = FromUnixTime(long.Parse(value.ToString()));

                if (DateTime.Compare(validTo, DateTime.UtcNow) <= 0)
                {
                    throw new SecurityTokenValidationException(
                        string.Format(
                                    "Token is expired. Expiration: '{0}'. Current: '{1}'",
                                    validTo,
                                    DateTime.UtcNow));
                }
            }

            // A token without "iss" is accepted, and the base URL is used as the issuer of its
            // claims.
            if (!claims.TryGetValue("iss", out object issuer))
            {
                return new ClaimsPrincipal(ClaimsIdentityFromJwt(claims, this._baseUrl, token));
            }

            // The issuer must equal the base URL plus exactly one trailing slash, compared
            // ordinally, so a base URL already ending in '/' never matches.
            if (!issuer.ToString().Equals(_baseUrl + "/", StringComparison.Ordinal))
            {
                throw new SecurityTokenValidationException(
                    string.Format(
                        "Token issuer mismatch. Expected: '{0}' and got: '{1}'",
                        _baseUrl,
                        issuer));
            }

            return new ClaimsPrincipal(ClaimsIdentityFromJwt(claims, this._baseUrl, token));
        }
        private bool IsTokenStillCurrent(string token)
        {
            try
            {
                // Null, empty and unreadable tokens all count as not current, so callers fall back
                // to fetching a new one.
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }

                var handler = new JwtSecurityTokenHandler();

                var isExpired = true;
                if (handler.ReadToken(token) is JwtSecurityToken tokenInfo)
                {
                    // Allows one minute past expiry: a token whose ValidTo is 30 seconds ago is
                    // still current, but one from 61 seconds ago is not.
                    isExpired = tokenInfo.ValidTo < DateTime.UtcNow.AddMinutes(-1);
                }

                return !isExpired;
            }
            catch (Exception e)
            {
                Log("Could not verify if token is still valid, with exception " + e.Message + ".");
                return false;
            }
        }
        private List<Claim> ClaimsFromJwt(IDictionary<string, object> jwtData, string issuer)
        {
            var claims = new List<Claim>();
            issuer = issuer ?? DefaultIssuer;

            foreach (var pair in jwtData)
            {
                string claimType = pair.Key;

                // List values that arrive as an ArrayList become one claim per item; "roles" items
                // use the role claim type so role checks on the identity find them.
                if (pair.Value is ArrayList arrayList)
                {
                    claims.AddRange(from object item in arrayList select claimType == "roles" ? new Claim(RoleClaimType, item.ToString()) : new Claim(claimType, item.ToString(), StringClaimValueType, issuer, issuer));

                    continue;
                }

                Claim claim;
                // CentralSub is kept as serialized JSON with value type "json", which
                // GetClaimValue parses along a dotted path.
                if (claimType == "CentralSub")
                {
                    var json = JsonConvert.SerializeObject(pair.Value);
                    claim = new Claim(claimType, json, "json");
                }
                else
                {
                    claim = new Claim(claimType, pair.Value.ToString(), StringClaimValueType, issuer, issuer);
                }
                claims.Add(claim);
            }

            // Add default name claim values
            foreach (string t in ClaimTypesForUserName)
            {
                // Only the first matching type in priority order is copied, and the loop stops
                // there, so at most one name claim is added.
                if (claims.Any(c => c.Type == t))
                {
                    claims.Add(new Claim(NameClaimType, claims.First(c => c.Type == t).Value, StringClaimValueType, issuer, issuer));
                    break;
                }
            }

            // Exclusion runs last, so the name claim derived from an excluded type like "sub"
            // survives while the original is removed.
            return claims.Where(c => !ClaimsToExclude.Any(t => t == c.Type)).ToList();
        }
        private ClaimsIdentity ClaimsIdentityFromJwt(IDictionary<string, object> jwtData, string issuer, string token)
        {
            // The name and role claim types given here are the ones Name and IsInRole read, and
            // the non-empty "Federation" type makes IsAuthenticated true.
            var identity = new ClaimsIdentity("Federation", NameClaimType, RoleClaimType);

            var claims = this.ClaimsFromJwt(jwtData, issuer);

            // The raw token is kept as a claim, so code holding the principal can recover it.
            claims.Add(new Claim("id_token", token));

            foreach (Claim jwtClaim in claims)
            {
                string claimType = jwtClaim.Type;

                if (claimType == ActorClaimType)
                {
                    if (identity.Actor != null)
                    {
                        throw new InvalidOperationException(string.Format("Jwt10401: Only a single 'Actor' is supported. Found second claim of type: '{0}', value: '{1}'", "actor", jwtClaim.Value));
                    }

                    identity.AddClaim(new Claim(claimType, jwtClaim.Value, jwtClaim.ValueType, issuer, issuer, identity));
                    continue;
                }

                identity.AddClaim(new Claim(claimType, jwtClaim.Value, jwtClaim.ValueType, issuer, issuer, identity));
            }

            return identity;
        }
        private DateTime FromUnixTime(long unixTime)
        {
            // Unix time counts seconds from midnight UTC at the epoch, so the result is a UTC
            // DateTime that can be compared with DateTime.UtcNow.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }
        private void Log(string message)
        {
            // Messages go to System.Diagnostics.Trace only when tracing was enabled in the
            // constructor.
            if (_showTrace)
                System.Diagnostics.Trace.WriteLine("LoginClient " + message);
        }
    }
}
