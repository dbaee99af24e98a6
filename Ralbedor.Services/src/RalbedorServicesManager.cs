/*
 * Wraps a remote REST service behind static methods that share one login state. A caller first
 * gets a token through AuthenticateUser, which posts an OAuth 2 password-grant form, or inherits
 * one that AuthRepository returns when the class is first used. Later fetches reuse the shared
 * AuthenticationResults and DOMAIN. Most getters only build a path and query string and pass it to
 * the generic GetAPIResponse<T>, which creates a fresh HttpClient, adds the token header, blocks
 * on the call and reads a JSON array. A few single-object fetches repeat those steps inline, and
 * formula images go through a WebClient call to a URL taken from application settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using FenreNia.ViewModel;
using System.Threading.Tasks;
using Ralbedor.Common;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using System.Linq;

namespace Ralbedor.Services
{
    public class RalbedorServicesManager
    {
        /// <summary>
        /// Login state shared by every request method. Null means no usable login, and the fetch
        /// methods then return empty results instead of calling the server. It is set only by the
        /// static constructor and by AuthenticateUser.
        /// </summary>
        public static AuthenticationResult AuthenticationResults { get; private set; } = null;
        /// <summary>
        /// Domain or base URL that BASEURL turns into each HttpClient's BaseAddress. It is set from
        /// a stored login in the static constructor and replaced on every AuthenticateUser call,
        /// even one that fails.
        /// </summary>
        public static string DOMAIN { get; private set; } = string.Empty;
        /// <summary>
        /// Cache for the "FormulaURL" app setting. It stays empty until FORMULA_BASEURL finds that
        /// setting, so the setting is looked up again on each access until then.
        /// </summary>
        private static string _formula_baseURL = string.Empty;

        /// <summary>
        /// Header name for the bearer credential. Every authenticated request sets its value to
        /// token_type, a space, then access_token.
        /// </summary>
        private const string AUTH_TOKEN_KEY = "Authorization";
        /// <summary>
        /// Fixed values of the token request form. The user name and password come from
        /// AuthenticateUser's arguments.
        /// </summary>
        private const string GRANT_TYPE = "password";
        private const string CLIENT_ID = "RalbedorREST";
        private const string CONTENT_TYPE_FORM_URLENCODED = "application/x-www-form-urlencoded";
        private const string CONTENT_TYPE_JSON = "application/json";

        /// <summary>
        /// Form field names that AuthenticateUser pairs with the values above in a url-encoded
        /// body.
        /// </summary>
        private const string GRANT_TYPE_KEY = "grant_type";
        private const string CLIENT_ID_KEY = "client_id";
        private const string USERNAME_KEY = "username";
        private const string PASSWORD_KEY = "password";

        // TLS 1.3 is not named in the targeted framework version.
        private const SecurityProtocolType TLS13 = (SecurityProtocolType)12288;
        /// <summary>
        /// Assigned to the process-wide ServicePointManager.SecurityProtocol before requests. It
        /// replaces whatever protocol set was allowed before for all connections in the process,
        /// not only this class's.
        /// </summary>
        private const SecurityProtocolType SECURITY_PROTOCOLS = SecurityProtocolType.Tls12 | TLS13;

        /// <summary>
        /// Runs once, before the first use of any static member, so a login saved earlier is live
        /// without calling AuthenticateUser.
        /// </summary>
        static RalbedorServicesManager()
        {
            // The repository may return null, which leaves AuthenticationResults null and DOMAIN
            // empty.
            AuthenticationResults = new AuthRepository().GetAuthenticationResult();

            // DOMAIN still holds its initial empty string here, so the second clause is true
            // whenever a stored result exists. In effect, any non-null stored result supplies the
            // domain, even an expired one, while the request methods still refuse an expired
            // token.
            if ((AuthenticationResults != null && !AuthenticationResults.IsExpired) || (AuthenticationResults != null && string.IsNullOrWhiteSpace(DOMAIN)))
            {
                DOMAIN = AuthenticationResults.Domain;
            }
        }

        public static string BASEURL
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(DOMAIN) && !DOMAIN.StartsWith("http"))
                {
                    return "https://" + DOMAIN;
                }
                    return DOMAIN;
            }
        }

        /// <summary>
        /// Endpoint for formula images. If the setting is missing, FORMULA_BASEURL is empty and
        /// this yields just "/mathjaxpng", which new Uri rejects as not absolute in GetMathjaxPng.
        /// </summary>
        public static string VALIFORMULAURL
        {
            get
            {
                return FORMULA_BASEURL + "/mathjaxpng";
            }
        }

        private static string FORMULA_BASEURL
        {
            get
            {
                // The setting is read twice: once to test for presence and once to store it. The
                // debug log line below is written only on the access that fills the cache.
                if (string.IsNullOrWhiteSpace(_formula_baseURL) && ConfigurationManager.AppSettings.Get("FormulaURL") != null)
                {
                    _formula_baseURL = ConfigurationManager.AppSettings.Get("FormulaURL");
                    LoggingManager.Log.Debug("Formula Domain : " + _formula_baseURL);
                }
                return _formula_baseURL;
            }
        }

        /// <summary>
        /// Autenticate the user with the given domain
        /// </summary>
        /// <param name="domain">The REST API url for the ralbedor domain.</param>
        /// <param name="user">Ralbedor username</param>
        /// <param name="key">User password</param>
        public static void AuthenticateUser(string domain, string user, string key)
        {
            // DOMAIN is set before anything can fail. A rejected or throwing login therefore still
            // leaves the new domain in place for later BASEURL reads.
            DOMAIN = domain;
             
            // Both ServicePointManager settings are global to the process and are set again by
            // most request methods. The order matters only in that they must be in place before
            // the HttpClient sends.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;

            // A new client is built per call and never disposed. Its base address comes from
            // BASEURL, so it depends on the DOMAIN assignment above.
            HttpClient httpClient = new HttpClient
            {

                BaseAddress = new Uri(BASEURL)
            };
            // Clears then sets the Accept header. The reply is still read by ReadAsAsync, which
            // picks a formatter from the response's own content type.
            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add
                (new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_FORM_URLENCODED));

            // Builds the password-grant body: grant_type=password, client_id, username and
            // password. FormUrlEncodedContent then percent-encodes it, so special characters in
            // the password are sent safely escaped.
            var data = new Dictionary<string, string>
            {
                {GRANT_TYPE_KEY, GRANT_TYPE},
                {CLIENT_ID_KEY, CLIENT_ID},
                {USERNAME_KEY, user},
                {PASSWORD_KEY, key}
            };
            var content = new FormUrlEncodedContent(data);

            // The leading slash makes the path replace any path in BaseAddress, so the token is
            // always requested at the host root "/o/token/".
            Task<HttpResponseMessage> responseTask = httpClient.PostAsync("/o/token/", content);
            // Blocks the calling thread until the response arrives. Network failures surface here,
            // wrapped in an AggregateException, and are not caught in this method.
            HttpResponseMessage httpResponseMessage = responseTask.Result;

            // Any non-2xx status, such as rejected credentials, leads to the else branch and
            // clears the login rather than keeping the previous one.
            if (responseTask.Result.IsSuccessStatusCode)
            {
                // Deserializes the token response into the shared result, replacing any earlier
                // login for every later request.
                AuthenticationResults = httpResponseMessage.Content.ReadAsAsync<AuthenticationResult>().Result;
                // Stamped with local time at the moment of receipt, not taken from the server
                // reply.
                AuthenticationResults.Created = DateTime.Now;
            }
            else
            {
                // A failed login leaves AuthenticationResults null. Every request method then
                // returns its empty default, and GetUserIdentifier returns an empty string.
                AuthenticationResults = null;
            }
        }

        /// <summary>
        /// Returns the response from a REST API
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="apiPath"></param>
        /// <returns></returns>
        public static List<T> GetAPIResponse<T>(string apiPath)
        {
            // The empty list is the result for a missing or expired login and for any non-success
            // status. Callers cannot tell those cases apart from a genuinely empty collection.
            List<T> lstResponse = new List<T>();
            try
            {
                // Expired tokens are refused locally, without contacting the server. Only an error
                // is logged; nothing re-authenticates.
                if (AuthenticationResults == null || AuthenticationResults.IsExpired)
                {
                    LoggingManager.Log.Error("User not authenticated or session expired.");
                    return lstResponse;
                }

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                // The timeout of 10000 seconds, about 2.8 hours, lets list requests run far longer
                // than the 100-second HttpClient default kept by the single-object fetchers below.
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL),
                    Timeout = TimeSpan.FromSeconds(10000)
                };
                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                // For a result with token_type "Bearer", the header reads "Bearer " followed by
                // the access token. The header is added unvalidated, so token text the header
                // parser rejects would throw here.
                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                
                // The response is disposed at the end of the block, after its content has been
                // fully read into lstResponse.
                using (HttpResponseMessage response = httpclient.GetAsync(apiPath).Result)
                {
                    response.Version = HttpVersion.Version10;

                    // A success body must be a JSON array whose items map onto T. A single object
                    // or a non-JSON body makes ReadAsAsync throw, which the catch below logs and
                    // rethrows.
                    if (response.IsSuccessStatusCode)
                    {
                        lstResponse = response.Content.ReadAsAsync<List<T>>().Result;
                    }
                    else
                    {
                        // On failure, the log holds the requested path and the response's status
                        // line and headers, but not the body.
                        LoggingManager.Log.Error("Failed to get response for : " + apiPath+"\n "+response.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including a failed deserialization or a timeout, is logged at
                // fatal level with the path and then rethrown to the caller.
                LoggingManager.Log.Fatal(ex.Message+"\n API: "+apiPath+"\n",ex);
                throw ex;
            }

            return lstResponse;
        }

        /// <summary>
        /// Returns username and domain as a string to be used as user identifier for in app settings
        /// </summary>
        /// <returns></returns>
        public static string GetUserIdentifier()
        {
            // Returns empty rather than a partial identifier when nobody is logged in, so settings
            // keyed by it share one empty key.
            if (AuthenticationResults == null)
                return string.Empty;

            return AuthenticationResults.UserName + "||" + AuthenticationResults.Domain.Replace(@"https:\", "").Replace(@"http:\", "");
        }

        /// <summary>
        /// Returns user analysis model
        /// </summary>
        /// <returns></returns>
        public static List<Analysis> GetAnalysis()
        {
            // Passing null selects the unfiltered branch of the overload below.
            return GetAnalysis(null);
        }

        /// <summary>
        /// Returns user analysis model with project filter
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public static List<Analysis> GetAnalysis(int? projectID)
        {
            // The filter runs on the client. All analyses are downloaded and then reduced to those
            // whose project equals projectID; a project with no analyses gives an empty list.
            if (projectID != null)
            {
                return GetAPIResponse<Analysis>("/rest/analyses/").Where(p => p.project == projectID).ToList();
            }

            return GetAPIResponse<Analysis>("/rest/analyses/");
        }

        /// <summary>
        /// Returns AnalysisDetail with the given Id
        /// </summary>
        /// <returns></returns>
        public static AnalysisDetail GetAnalysisDetail(int analysisId)
        {
            // For analysisId 42, the path is
            // "/rest/analyses/42/?details=true&clean_text=text,value/". With no type argument, the
            // generic overload cannot infer T, so this call binds to the non-generic
            // GetAPIResponse that returns one AnalysisDetail.
            return GetAPIResponse($"{"/rest/analyses/"}{analysisId}/?{"details=true"}{"&clean_text=text,value/"}");
        }

        /// <summary>
        /// Returns analysis model.
        /// </summary>
        /// <returns></returns>
        public static AnalysisDetail GetAPIResponse(string apiPath)
        {
            // Like the list fetcher, it returns this new empty object for no login or a
            // non-success status. Unlike it, a failed status is not logged, and the default
            // HttpClient timeout applies.
            AnalysisDetail result = new AnalysisDetail();
            try
            {
                if (AuthenticationResults == null || AuthenticationResults.IsExpired)
                {
                    LoggingManager.Log.Error("User not authenticated or session expired.");
                    return result;
                }
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL)
                };
                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                Task<HttpResponseMessage> responseTask = httpclient.GetAsync(apiPath);
                HttpResponseMessage httpResponseMessage = responseTask.Result;
                // The body must be a single JSON object that fits AnalysisDetail.
                if (responseTask.Result.IsSuccessStatusCode)
                {
                    result = httpResponseMessage.Content.ReadAsAsync<AnalysisDetail>().Result;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged without the path and rethrown.
                LoggingManager.Log.Fatal(ex.Message, ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns baseline model
        /// </summary>
        /// <returns></returns>
        public static List<Baseline> GetBaseline()
        {
            return GetBaseline(null);
        }

        /// <summary>
        /// Returns baseline model of the given workspaceId
        /// </summary>
        /// <param name="workspaceId"></param>
        /// <returns></returns>
        public static List<Baseline> GetBaseline(int? workspaceId)
        {
            if (workspaceId != null)
            {
                // Here the workspace filter goes to the server as a query parameter, unlike the
                // client-side filters of GetAnalysis and the specification getters.
                return GetAPIResponse<Baseline>("/rest/baselines/?workspace="+workspaceId);
            }

            return GetAPIResponse<Baseline>("/rest/baselines/");
        }

        /// <summary>
        /// Returns BreakDownChart model
        /// </summary>
        /// <returns></returns>
        public static BreakDownChart GetBreakDownChart(string apiPath)
        {
            // The caller supplies the whole relative path and query. It follows the same steps as
            // the non-generic GetAPIResponse: an empty object on no login or failed status, and a
            // logged rethrow on exceptions.
            BreakDownChart result = new BreakDownChart();
            try
            {
                if (AuthenticationResults == null || AuthenticationResults.IsExpired)
                {
                    LoggingManager.Log.Error("User not authenticated or session expired.");
                    return result;
                }
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL)
                };
                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                var responseTask = httpclient.GetAsync(apiPath);
                var httpResponseMessage = responseTask.Result;
                if (responseTask.Result.IsSuccessStatusCode)
                {
                    result = httpResponseMessage.Content.ReadAsAsync<BreakDownChart>().Result;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returens Value of a budget
        /// </summary>
        /// <returns></returns>
        public static Value GetBudget(string apiPath)
        {
            // Returns a new empty Value when not logged in or when the server answers with a
            // non-success status.
            Value result = new Value();
            try
            {
                if (AuthenticationResults == null || AuthenticationResults.IsExpired)
                {
                    LoggingManager.Log.Error("User not authenticated or session expired.");
                    return result;
                }

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL)
                };

                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                // Appended directly to apiPath, so apiPath is expected to carry no query string of
                // its own. For "/rest/budgets/7/", the request becomes
                // "/rest/budgets/7/?show_margins=true&show_worst_case=true".
                var get_url = "?show_margins=true&show_worst_case=true";

                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                var responseTask = httpclient.GetAsync(apiPath+get_url);
                var httpResponseMessage = responseTask.Result;
                if (responseTask.Result.IsSuccessStatusCode)
                {
                    result = httpResponseMessage.Content.ReadAsAsync<Value>().Result;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message,ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns ValiCalculation model
        /// </summary>
        /// <returns></returns>
        public static List<Calculations> GetCalculations()
        {
            return GetAPIResponse<Calculations>("/rest/calculations");
        }

        /// <summary>
        /// Returns Changes
        /// </summary>
        /// <returns></returns>
        public static List<Change> GetChange()
        {
            return GetAPIResponse<Change>("/rest/change");
        }

        /// <summary>
        /// Returns ComparisonMatrix
        /// </summary>
        /// <returns></returns>
        public static List<ComparisonMatrix> GetComparison_Matrix()
        {
            return GetAPIResponse<ComparisonMatrix>("/rest/comparison/matrix/");
        }

        /// <summary>
        /// Returns Comparison Vali
        /// </summary>
        /// <returns></returns>
        public static List<ComparisonVali> GetComparison_Vali()
        {
            return GetAPIResponse<ComparisonVali>("/rest/comparison/vali");
        }

        /// <summary>
        /// Returns Component Permission
        /// </summary>
        /// <returns></returns>
        public static List<ComponentPermission> GetComponent_Permission()
        {
            return GetAPIResponse<ComponentPermission>("/rest/component-permission");
        }

        /// <summary>
        /// Returns Components
        /// </summary>
        /// <returns></returns>
        public static List<Components> GetComponents()
        {
            // Both component overloads use the "full_list" endpoint. The project overload below
            // narrows it on the server with a query parameter.
            return GetAPIResponse<Components>("/rest/components/full_list/");
        }

        /// <summary>
        /// Returns components for the project
        /// </summary>
        /// <param name="projectId">The project ID</param>
        /// <returns></returns>
        public static List<Components> GetComponents(int projectId)
        {
            return GetAPIResponse<Components>("/rest/components/full_list/?project="+projectId);
        }

        /// <summary>
        /// Returns image files
        /// </summary>
        /// <returns></returns>
        public static List<ImageData> GetImages(int? projectID)
        {
            // The project filter is applied on the server. The type filter below then runs on
            // whatever list comes back, including the empty list returned on failure.
            List<ImageData> lstResponse = new List<ImageData>();
            if (projectID != null)
            {
                lstResponse = GetAPIResponse<ImageData>("/rest/files/?project="+projectID);
            }
            else
            {
                lstResponse = GetAPIResponse<ImageData>("/rest/files/");
            }
            // Keeps only entries usable as downloadable images. The MIME type must contain
            // "image", the download URL must be absolute http or https, and an object id must be
            // present. A "image/png" entry with a relative URL such as "/files/3" is dropped, and
            // so is an "application/pdf" file.
            lstResponse = lstResponse.Where(p => p.mimetype != null && p.mimetype.Contains("image") && p.download_url != null &&
             p.download_url.StartsWith("http") && p.object_id != null).ToList();
            return lstResponse;
        }

        /// <summary>
        /// Returns requirements/groups
        /// </summary>
        /// <returns></returns>
        public static List<Groups> GetGroups()
        {
            return GetAPIResponse<Groups>("/rest/requirements/groups/");
        }

        /// <summary>
        /// Gets the latest version number of plugin.
        /// </summary>
        /// <param name="apiPath">PluginVersionAPI</param>
        /// <returns></returns>
        public static String GetLatestVersion(string apiPath)
        {
            // Unlike the other fetchers, it does not check for a login first and never rethrows.
            // With no login, reading AuthenticationResults throws a NullReferenceException that is
            // caught and logged, and the empty string is returned.
            String result = String.Empty;
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL)
                };
                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                // The token header is sent even though the caller may only need a public version
                // endpoint. This line is where a missing login fails.
                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                var responseTask = httpclient.GetAsync(apiPath);
                var httpResponseMessage = responseTask.Result;
                if (responseTask.Result.IsSuccessStatusCode)
                {         
                    // The body is read as raw text, not deserialized. Removing every double quote
                    // turns a JSON string reply such as "\"abc\"" into abc; quotes inside the
                    // value are removed too.
                    string content = httpResponseMessage.Content.ReadAsStringAsync().Result;
                    result = content.Replace("\"", ""); ;
                } 
            }
            catch (Exception ex)
            {
                // Errors are only logged. Callers see an empty string for a network error, a
                // failed status or a missing login alike.
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            
            return result;
        }

        /// <summary>
        /// Convert latex formula string to png
        /// </summary>
        /// <param name="webClient_DownloadDataCompleted"></param>
        /// <param name="latexFormula"></param>
        /// <returns></returns>
        public static string GetMathjaxPng(DownloadStringCompletedEventHandler webClient_DownloadDataCompleted, string latexFormula)
        {
            // Uses WebClient rather than HttpClient and does not set ServicePointManager itself.
            // It relies on the process-wide protocol settings left by an earlier request method.
            // With no login, the header line below throws a NullReferenceException to the caller.
            System.Net.WebClient webClient = new System.Net.WebClient();
            // The formula is passed in a request header, not in the URL or body. A value with
            // characters that headers cannot hold, such as a line break, makes Add throw.
            webClient.Headers.Add("Formula", latexFormula);
            webClient.Headers.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);

            // The presence of a callback selects both the call mode and the "dark" header value.
            // The asynchronous path sends dark=false; the synchronous path sends dark=true.
            if (webClient_DownloadDataCompleted != null)
            {
                webClient.Headers.Add("dark", "false");
                webClient.DownloadStringCompleted += webClient_DownloadDataCompleted;
                // Starts the download and returns immediately. The result string reaches the
                // caller only through the DownloadStringCompleted handler, so the null returned
                // here is expected.
                webClient.DownloadStringAsync(new Uri(VALIFORMULAURL));
                return null;
            }
            else
            {
                webClient.Headers.Add("dark", "true");
                // Blocks until the body is downloaded and returns it as a string. HTTP errors
                // surface as a WebException to the caller.
                return webClient.DownloadString(new Uri(VALIFORMULAURL));
            }
        }
        /// <summary>
        /// Returns matrix model.
        /// </summary>
        /// <returns></returns>
        public static List<Matrix> GetMatrix()
        {
            return GetMatrix(null);
        }

        /// <summary>
        /// Returns mmatrix with project filter.
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public static List<Matrix> GetMatrix(int? projectID)
        {
            if (projectID != null)
            {
                // Sends the project filter as a query parameter, so the server does the filtering.
                return GetAPIResponse<Matrix>("/rest/matrices/?project="+projectID);
            }

            return GetAPIResponse<Matrix>("/rest/matrices/");
        }

        /// <summary>
        /// Returns mode list.
        /// </summary>
        /// <returns></returns>
        public static List<ModeList> GetModeList()
        {
            return GetAPIResponse<ModeList>("/rest/modelist");
        }

        /// <summary>
        /// Returns profile.
        /// </summary>
        /// <returns></returns>
        public static List<Profile> GetProfile()
        {
            return GetAPIResponse<Profile>("/rest/profile");
        }

        /// <summary>
        /// Returns Project permission model
        /// </summary>
        /// <returns></returns>
        public static List<ProjectPermission> GetProject_Permission()
        {
            return GetAPIResponse<ProjectPermission>("/rest/project-permission");
        }

        /// <summary>
        /// Returns Projects model
        /// </summary>
        /// <returns></returns>
        public static List<Project> GetProjects()
        {
            return GetAPIResponse<Project>("/rest/project/");
        }


        /// <summary>
        /// Returns Project model
        /// </summary>
        /// <returns></returns>
        public static List<Project> GetProjectsByID(int projectID)
        {
            // For projectID 5, the path is "/rest/project/5/". The reply is still read as a JSON
            // array, so the endpoint must answer with a list even for a single project.
            return GetAPIResponse<Project>($"{"/rest/project/"}{projectID}{"/"}");
        }
    

        /// <summary>
        /// Returns Requirements model
        /// </summary>
        /// <returns></returns>
        public static List<Requirements> GetRequirements()
        {
            return GetRequirements(null);
        }

        /// <summary>
        /// Returns Requirements model filtered with project ID
        /// </summary>
        /// <param name="projectID"></param>
        /// <returns></returns>
        public static List<Requirements> GetRequirements(int? projectID)
        {
            if (projectID != null)
            {
                // For project 3, the path is
                // "/rest/requirements/complete/?details=true&project=3&clean_text=text,comment",
                // which matches the unfiltered request apart from the project parameter.
                return GetAPIResponse<Requirements>($"{"/rest/requirements/complete/"}{"?"}{"details=true"}{"&project="}{projectID}{"&clean_text=text,comment"}");
            }

            return GetAPIResponse<Requirements>("/rest/requirements/complete/?details=true&clean_text=text,comment");
        }


        /// <summary>
        /// Returns test procedures
        /// </summary>
        /// <returns></returns>
        public static List<TestProcedures> GetTestProcedures(int? projectID)
        {
            // The project branch asks for clean_text on text, comment and description. The
            // unfiltered branch below asks only for text and comment.
            if (projectID != null)
            {
                return GetAPIResponse<TestProcedures>($"{"/rest/testing/test-procedures/"}{"?"}{"details=true"}{"&project="}{projectID}{"&clean_text=text,comment,description"}");
            }

            return GetAPIResponse<TestProcedures>("/rest/testing/test-procedures/?details=true&clean_text=text,comment");
        }
        public static List<TestSteps> GetTestProceduresSteps(int? projectID)
        {
            if (projectID != null)
            {
                // Both branches request the same details and clean_text fields. They differ only
                // in the project parameter.
                return GetAPIResponse<TestSteps>($"{"/rest/testing/test-procedure-steps/complete/"}{"?"}{"details=true"}{"&project="}{projectID}{"&clean_text=details,description"}");
            }

            return GetAPIResponse<TestSteps>("/rest/testing/test-procedure-steps/complete/?details=true&clean_text=details,description");
        }

        public static List<TestRuns> GetTestProceduresRun(int? projectID)
        {
            if (projectID != null)
            {
                // The project branch cleans notes and description. The unfiltered branch below
                // cleans notes only.
                return GetAPIResponse<TestRuns>($"{"/rest/testing/test-runs/complete/"}{"?"}{"details=true"}{"&project="}{projectID}{"&clean_text=notes,description"}");
            }

            return GetAPIResponse<TestRuns>("/rest/testing/test-runs/complete/?details=true&clean_text=notes");
        }

        public static List<TestProcedureLabels> GetTestLabels(int? projectID)
        {
            if (projectID != null)
            {
                // Labels are filtered on the server by project. Both branches request the same
                // clean_text fields.
                return GetAPIResponse<TestProcedureLabels>($"{"/rest/testing/test-procedure-labels/"}{"?"}{"details=true"}{"&project="}{projectID}{"&clean_text=text,comment"}");
            }

            return GetAPIResponse<TestProcedureLabels>("/rest/testing/test-procedure-labels/?details=true&clean_text=text,comment");
        }

        /// <summary>
        /// Returns Requirement history model
        /// </summary>
        /// <returns></returns>
        public static List<Requirements> GetRequirementsHistory()
        {
            return GetRequirementsHistory(null);
        }

        /// <summary>
        /// Returns Requirement history with date filter
        /// Example:
        /// GetRequirementsHistory("2011-05-18T00:00:00.000000 to 2019-07-31T06:29:43.634666")
        /// </summary>
        /// <param name="timeStampedDate">A date string with start and end posix time eg:2011-05-18T00:00:00.000000 to 2019-07-31T06:29:43.634666</param>
        /// <returns></returns>
        public static List<Requirements> GetRequirementsHistory(string timeStampedDate)
        {
            string get_url = "/rest/requirements/complete/as_of/";
            // The time range is placed in the URL path itself, without encoding by this method.
            // The clean_text query is added only when a range is given, so the unfiltered call
            // returns uncleaned text.
            if (!string.IsNullOrEmpty(timeStampedDate))
            {
                get_url = get_url + timeStampedDate + "?clean_text=text,comment";
                return GetAPIResponse<Requirements>(get_url);
            }

            return GetAPIResponse<Requirements>("/rest/requirements/complete/as_of/");
        }

        /// <summary>
        /// Returns Specification Label
        /// </summary>
        /// <returns></returns>
        public static List<SpecificationLabel> GetSpecificationLabels(int? projectID)
        {
            if (projectID != null)
            {
                // Fetches every specification folder and filters on the client by project. Folders
                // whose project is null never match a given projectID.
                return GetAPIResponse<SpecificationLabel>("/rest/requirements/specifications/folders/").Where(p => p.project == projectID).ToList();
            }

            return GetAPIResponse<SpecificationLabel>("/rest/requirements/specifications/folders/");
        }

        /// <summary>
        /// Returns Specifications
        /// </summary>
        /// <returns></returns>
        public static List<Specifications> GetSpecifications(int? projectID)
        {
            if (projectID != null)
            {
                // The same client-side project filter, applied to the full list of specifications.
                return GetAPIResponse<Specifications>("/rest/requirements/specifications/").Where(p => p.project == projectID).ToList();
            }

            return GetAPIResponse<Specifications>("/rest/requirements/specifications/");
        }

        /// <summary>
        /// Returns Specifications
        /// </summary>
        /// <returns></returns>
        public static List<Specifications> GetSpecificationsHistory()
        {
            return GetSpecificationsHistory(null);
        }

        /// <summary>
        /// Returns Specifications
        /// <param name="timeStampedDate"></param>
        /// </summary>
        /// <returns></returns>
        public static List<Specifications> GetSpecificationsHistory(string timeStampedDate)
        {
            string get_url = "/rest/requirements/specifications/as_of/";
            // Like GetRequirementsHistory, the range is appended to the path. No clean_text query
            // is added in either branch.
            if (!string.IsNullOrEmpty(timeStampedDate))
            {
                get_url = get_url + timeStampedDate;
                return GetAPIResponse<Specifications>(get_url);
            }

            return GetAPIResponse<Specifications>("/rest/requirements/specifications/as_of/");
        }

        /// <summary>
        /// Returns requirement tag based on the give tag Ids.
        /// </summary>
        /// <returns></returns>
        public static List<Tag> GetTags(List<int> tagIds)
        {
            // Downloads all tags and keeps those whose id is in tagIds. An empty id list gives an
            // empty result, and duplicate ids do not duplicate tags.
            return GetAPIResponse<Tag>("/rest/tags/").Where(r => tagIds.Contains(r.id)).ToList();
        }

        /// <summary>
        /// Returns tag model.
        /// </summary>
        /// <returns></returns>
        public static List<Tags> GetTags()
        {
            // Same endpoint as the filtered overload, but read into the Tags type rather than Tag,
            // with no filtering.
            return GetAPIResponse<Tags>("/rest/tags/");
        }

        /// <summary>
        /// Returns Text Valis
        /// </summary>
        /// <returns></returns>
        public static List<TextVali> GetTextVali()
        {
            return GetTextVali(null);
        }

        /// <summary>
        /// Returns Text Valis with project filter
        /// </summary>
        /// <returns></returns>
        public static List<TextVali> GetTextVali(int? projectID)
        {
            if (projectID != null)
            {
                // Sends the project filter to the server and always requests clean_text for text
                // and description.
                return GetAPIResponse<TextVali>("/rest/textvalis/?project="+projectID+ "&clean_text=text,description");
            }

            return GetAPIResponse<TextVali>("/rest/textvalis/?clean_text=text,description");
        }

        /// <summary>
        /// Returns User
        /// </summary>
        /// <returns></returns>
        public static List<User> GetUsers()
        {
            return GetAPIResponse<User>("/rest/user/");
        }

        /// <summary>
        /// Returns Vali
        /// </summary>
        /// <returns></returns>
        public static List<Vali> GetVali()
        {
            return GetVali(null);
        }

        /// <summary>
        /// Returns Vali with the project filter
        /// </summary>
        /// <returns></returns>
        public static List<Vali> GetVali(int? projectID)
        {
            if (projectID != null)
            {
                return GetAPIResponse<Vali>("/rest/valis/?project="+projectID);
            }

            return GetAPIResponse<Vali>("/rest/valis/");
        }

        /// <summary>
        /// Returns Vali Container
        /// </summary>
        /// <returns></returns>
        public static List<Valicontainer> GetValicontainer()
        {
            return GetAPIResponse<Valicontainer>("/rest/valicontainer");
        }

        /// <summary>
        /// Returns VALI history
        /// </summary>
        /// <returns></returns>
        public static List<ValiHistory> GetValiHistory()
        {
            // This path has no leading slash, so it resolves against the BaseAddress path rather
            // than the host root. With a bare host as base, the two forms give the same URL.
            return GetAPIResponse<ValiHistory>("rest/valihistory");
        }

        /// <summary>
        /// Returens ValiHistory of a budget
        /// </summary>
        /// <returns></returns>
        public static ValiHistory GetValiHistory(string apiPath)
        {
            // Single-object fetch for a caller-supplied path. It returns a new empty ValiHistory
            // for no login or a failed status, and logs then rethrows exceptions.
            ValiHistory result = new ValiHistory();
            try
            {
                if (AuthenticationResults == null || AuthenticationResults.IsExpired)
                {
                    LoggingManager.Log.Error("User not authenticated or session expired.");
                    return result;
                }

                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SECURITY_PROTOCOLS;
                HttpClient httpclient = new HttpClient
                {
                    BaseAddress = new Uri(BASEURL)
                };

                httpclient.DefaultRequestHeaders.Accept.Clear();
                httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE_JSON));
                httpclient.DefaultRequestHeaders.Add(AUTH_TOKEN_KEY, AuthenticationResults.token_type + " " + AuthenticationResults.access_token);
                var responseTask = httpclient.GetAsync(apiPath);
                var httpResponseMessage = responseTask.Result;
                if (responseTask.Result.IsSuccessStatusCode)
                {
                    result = httpResponseMessage.Content.ReadAsAsync<ValiHistory>().Result;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// Returns Vali margin
        /// </summary>
        /// <returns></returns>
        public static List<ValiMargin> GetValiMargin()
        {
            return GetAPIResponse<ValiMargin>("/rest/valimargin"); 
        }

        /// <summary>
        /// Returns Vali Names
        /// </summary>
        /// <returns></returns>
        public static List<ValiNames> GetValiNames()
        {
            return GetAPIResponse<ValiNames>("/rest/valinames"); 
        }

        /// <summary>
        /// Returns Vali Names with type
        /// </summary>
        /// <returns></returns>
        public static List<ValiNamesWithType> GetValiNames_With_Type()
        {
            return GetAPIResponse<ValiNamesWithType>("/rest/valinames-with-type"); 
        }

        /// <summary>
        /// Returns Vali Requirements
        /// </summary>
        /// <returns></returns>
        public static List<ValiRequirements> GetValiRequirements()
        {
            // Also written without a leading slash, so it resolves relative to the BaseAddress
            // path like GetValiHistory's path.
            return GetAPIResponse<ValiRequirements>("rest/valirequirements"); 
        }

        /// <summary>
        /// Returns Vali Type
        /// </summary>
        /// <returns></returns>
        public static List<ValiType> GetValiType()
        {
            // Relative path without a leading slash; it resolves the same way as the two paths
            // above.
            return GetAPIResponse<ValiType>("rest/valitype"); 
        }

        /// <summary>
        /// Returns Warning
        /// </summary>
        /// <returns></returns>
        public static List<Warning> GetWarning()
        {
            return GetAPIResponse<Warning>("/rest/warning");
        }


        /// <summary>
        /// Returns workspace model.
        /// </summary>
        /// <returns></returns>
        public static List<Workspace> GetWorkSpaces()
        {
            // Fetches all workspaces. GetBaseline can then be called with one of their ids to
            // filter baselines on the server.
            return GetAPIResponse<Workspace>("/rest/workspace/"); 
        }
    }
}
