/*
 * Checks Elasticsearch credentials over raw HTTP and creates or updates users through the NEST
 * client. CheckUserWithDetails calls the security authenticate endpoint with Basic credentials. A
 * 401, or a 405 from a node whose security setting is explicitly off, becomes a result carrying a
 * message. Other non-200 outcomes end in an InvalidOperationException, and CheckUserAsync reduces
 * the result to its flag. UpdateOrCreateUserAsync signs in with master credentials, pings the
 * server, then creates the user or changes an existing user's password, and CheckIfResponseIsValid
 * turns the NEST response into true or a BusinessLogicException. Only the injected factory and
 * logger are kept between calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Briraria.Platform.Search.Indexer.Services.Components.Indexer;
using Microsoft.Extensions.Logging;
using Nest;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using Briraria.Platform.Storage.Exceptions;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic
{
    public class ElasticUserService : IIndexerUserService
    {
        /// <summary>
        /// Role given to users created by UpdateOrCreateUserAsync; existing users only get a
        /// password change.
        /// </summary>
        private const string ElasticDefaultUserRole = "superuser";

        private const string ElasticAuthenticateApi = "/_security/_authenticate";

        /// <summary>
        /// The filter_path narrows the local node info to the xpack.security.enabled setting, which
        /// the 405 branch of CheckUserWithDetails reads.
        /// </summary>
        private const string ElasticCurrentNodeSecurityEnabled = "/_nodes/_local?filter_path=nodes.*.settings.xpack.security.enabled";

        /// <summary>
        /// Checked case-insensitively against the server error reason in CheckIfResponseIsValid;
        /// the two regexes below add detail to the message only after this one matches.
        /// </summary>
        private static readonly Regex ValidationFailedRegex = new Regex("Validation Failed", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PasswordMustRegex = new Regex("passwords must", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex UserNamesRegex = new Regex("user names must", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly IHttpClientFactory _httpClientFactory;

        private readonly ILogger<ElasticUserService> _logger;

        public ElasticUserService(IHttpClientFactory httpClientFactory, ILogger<ElasticUserService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        public async Task<bool> CheckUserAsync(string serverUrl, string username, string password)
        {
            CheckUserResult userState = await CheckUserWithDetails(serverUrl, username, password);
            // Exceptions from CheckUserWithDetails, such as the final InvalidOperationException or
            // a rethrown HttpRequestException, pass through unchanged.
            return userState.CheckResult;
        }

        public async Task<CheckUserResult> CheckUserWithDetails(string serverUrl, string username, string password)
        {
            using var httpClient = _httpClientFactory.CreateClient("ElasticUserService");
            // Credentials are the ASCII bytes of "username:password" in Base64, and they are
            // reused for the node settings request; ASCII encoding turns any non-ASCII character
            // into '?'.
            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
            using var request = new HttpRequestMessage(HttpMethod.Get, serverUrl + ElasticAuthenticateApi);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            try
            {
                var checkResult = new CheckUserResult();
                var authenticateCallResult = await httpClient.SendAsync(request);

                // Only status 200 returns the newly constructed result untouched; any other 2xx
                // code skips the block below and reaches the throw.
                if (authenticateCallResult.StatusCode == HttpStatusCode.OK)
                {
                    return checkResult;
                }

                if (!authenticateCallResult.IsSuccessStatusCode)
                {
                    checkResult.CheckResult = false;
                    if (authenticateCallResult.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        checkResult.Message = string.Format(Properties.Resources.IncorrectCredentialsError, username);
                        _logger.LogError("Метода аутентификации пользователя вернул ответ с кодом 401: {message}", checkResult.Message);
                        return checkResult;
                    }
                    // On a 405 the node settings are read with the same credentials. A message is
                    // returned only when that request succeeds and the setting is explicitly
                    // false; otherwise control falls through to the generic log and the throw.
                    if (authenticateCallResult.StatusCode == HttpStatusCode.MethodNotAllowed)
                    {
                        using var currentNodeSecurityRequest = new HttpRequestMessage(HttpMethod.Get, serverUrl + ElasticCurrentNodeSecurityEnabled);
                        currentNodeSecurityRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                        var currentNodeSecurityResult = await httpClient.SendAsync(currentNodeSecurityRequest);
                        // A failed settings request yields an empty object, so nodes and firstNode
                        // are null and the lookup below ends at its default.
                        var response = currentNodeSecurityResult.IsSuccessStatusCode
                            ? JObject.Parse(await currentNodeSecurityResult.Content.ReadAsStringAsync())
                            : new JObject();
                        var nodes = response["nodes"] as JObject;
                        var firstNode = nodes?.Properties().FirstOrDefault();
                        // A response without the nodes.*.settings.xpack.security.enabled path
                        // counts as security enabled.
                        var securityEnabled = (bool?)firstNode?.Value.SelectToken("settings.xpack.security.enabled") ?? true;
                        if (currentNodeSecurityResult.IsSuccessStatusCode && !securityEnabled)
                        {
                            // firstNode is non-null here, because a null node would have made
                            // securityEnabled default to true.
                            checkResult.Message = string.Format(Properties.Resources.SecuritySettingsError, username, firstNode.Name);
                            _logger.LogError("Метод аутентификации пользователя не поддерживается: {message}", checkResult.Message);
                            return checkResult;
                        }
                    }
                    // Reached for every non-success code except a handled 401 or a 405 with
                    // security confirmed off; the reason phrase goes only into the log, not into
                    // the exception.
                    _logger.LogError("Не удалось получить успешный ответ при вызове метода аутентификации пользователя: {message}", string.Format(Properties.Resources.AuthenticateByReasonError, username, authenticateCallResult.ReasonPhrase));
                }

                // This is not an HttpRequestException, so the catch below does not intercept it.
                throw new InvalidOperationException("Аутентификация пользователя '" + username + "' не может быть осуществлена");
            }
            catch (HttpRequestException e)
            {
                // Only transport failures land here; they are logged with the address and rethrown
                // as is.
                _logger.LogError("Указанный адрес недоступен - {serverUrl}, {exception}", serverUrl, e);
                throw;
            }
        }

        public async Task<bool> UpdateOrCreateUserAsync(string serverUrl, string masterUsername, string masterPassword, string username, string password)
        {
            // The client authenticates as the master account, not as the user being managed, and
            // has debug mode turned on.
            var connectionSettings = new ConnectionSettings(new Uri(serverUrl)).EnableDebugMode()
                .BasicAuthentication(masterUsername, masterPassword);
            var elasticAdminClient = new ElasticClient(connectionSettings);

            var ping = await elasticAdminClient.PingAsync();
            if (!ping.IsValid)
            {
                // A failed ping stops the method before any user call is sent, and the ping
                // response travels inside the exception.
                throw new ElasticIndexerException("Сервер ElasticSearch недоступен по адресу " + serverUrl, ping);
            }

            var getUserResponse = await elasticAdminClient.Security.GetUserAsync(a => a.Username(username));

            // Any invalid get response, not only a missing user, leads to a put request that
            // creates the user with the default role.
            if (!getUserResponse.IsValid)
            {
                PutUserRequest putUserRequest = new PutUserRequest(username)
                {
                    Password = password,
                    Roles = new[] { ElasticDefaultUserRole }
                };
                var putUserResponse = await elasticAdminClient.Security.PutUserAsync(putUserRequest);

                return CheckIfResponseIsValid(putUserResponse);
            }

            var changePasswordRequest = new ChangePasswordRequest(username)
            {
                Password = password
            };
            var changePasswordResponse = await elasticAdminClient.Security.ChangePasswordAsync(changePasswordRequest);

            return CheckIfResponseIsValid(changePasswordResponse);
        }

        /// <summary>
        /// Returns true for a valid response and throws otherwise, so callers never see false. For
        /// a reason containing "Validation Failed" and "passwords must", the message is
        /// FailCredCheck followed by UserPasswordIncorrect; when both phrases occur, both suffixes
        /// are added.
        /// </summary>
        private bool CheckIfResponseIsValid<T>(T response) where T : ResponseBase
        {
            if (!response.IsValid)
            {
                if (ValidationFailedRegex.IsMatch(response.ServerError?.Error.Reason ?? string.Empty))
                {
                    string message = Properties.Resources.FailCredCheck;

                    // The reason is non-null here, since the Validation Failed match needs a
                    // non-empty string.
                    if (PasswordMustRegex.IsMatch(response.ServerError?.Error.Reason))
                    {
                        message += Properties.Resources.UserPasswordIncorrect;
                    }

                    if (UserNamesRegex.IsMatch(response.ServerError?.Error.Reason))
                    {
                        message += Properties.Resources.UserNameIncorrect;
                    }

                    throw new BusinessLogicException(message, new ElasticIndexerException(response.ServerError?.Error.Reason));
                }
            }

            // Invalid responses whose reason lacks "Validation Failed", including those with no
            // server error, end here with the generic user change error.
            if (!response.IsValid)
            {
                throw new BusinessLogicException(Properties.Resources.UserChangeError, new ElasticIndexerException(response.ServerError?.Error.Reason));
            }
            return true;
        }
    }
}
