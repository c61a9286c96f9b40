/*
 * Wraps the back end's REST endpoints for projects, quotes and tags. Each public method builds a
 * relative path that carries the current access token as a query parameter, then hands it to a
 * shared GET or POST helper. The constructor reads the service root and client credentials from
 * app settings and stores them, with the caller's user name and pass phrase, in static fields. It
 * then requests a token, so an instance must exist before any call. The helpers send the user
 * headers, deserialize a success body into the requested type, and turn every failure into a
 * HybrisException with a code, an HTTP status and a message. An invalid-token 401 causes one token
 * refresh and one retry, allowed only while the static reset counter is zero; a retry that succeeds
 * clears it again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.Serialization;
using Pmt.Common;
using System.Configuration;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serialization.Json;
using HybrisConnect.Model;
using Newtonsoft.Json;

namespace HybrisConnect.Component
{
    /// <summary>
    /// All configuration, credentials and the reset counter are static fields, so every instance in
    /// the process shares them and the most recent constructor call sets the user headers for all
    /// of them.
    /// </summary>
    public class HybrisService
    {
        /// <summary>
        /// Service root from the HybrisServiceUrl setting. The token URL is built by string
        /// concatenation and the service paths are resolved against it as a base Uri, so it must
        /// end with a slash; otherwise "authorizationserver/..." would be glued onto the last
        /// segment.
        /// </summary>
        private static string BaseAddress;
      
        /// <summary>
        /// Sent in the token request body together with the secret; the constructor throws a 401
        /// HybrisException when the setting is empty.
        /// </summary>
        private static string Client_Id;
        private static string Client_Secret;
        /// <summary>
        /// Sent as the ECATUSER header on every GET and POST. Because the field is static,
        /// constructing another instance replaces it for all existing instances.
        /// </summary>
        private static string SM_USER;
        /// <summary>
        /// Sent as the PASSPHRASE header on every GET and POST; static like the user name.
        /// </summary>
        private static string PASS_PHRASE;
        /// <summary>
        /// Counts successful token resets. resetToken raises it, and a retry that succeeds with the
        /// new token clears it, so a token that expires again later is reset again. While it is
        /// above zero, invalid-token 401s are not retried and surface as 503 errors.
        /// </summary>
        private static int TokenResetCount = 0;
        /// <summary>
        /// User-facing text placed in front of the server's own messages whenever a call comes back
        /// 403.
        /// </summary>
        private static string HybrisAuthError = "Authentication with HVAC Partners failed. \r\nPlease visit HVAC Partners to ensure password has not expired.\r\nIf changes were made, enter current user name and Pass Phrase below and then click Save.";
        /// <summary>
        /// Stores the user and pass phrase first, without validating them. It then checks the
        /// settings in order (URL, client id, client secret) and throws at the first empty one: 400
        /// for the URL, 401 for either credential.
        /// </summary>
        public HybrisService(string sm_user, string pass_phase)
        {
            SM_USER = sm_user;
            PASS_PHRASE = pass_phase;



            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["HybrisServiceUrl"]))
            {
                
                BaseAddress = ConfigurationManager.AppSettings["HybrisServiceUrl"];
            }
            else
            {
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "Service Path Not Configured.",
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = "Service Path Missing."
                };
            }

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["HybrisClientId"]))
            {
                Client_Id = ConfigurationManager.AppSettings["HybrisClientId"];
            }
            else
            {
                throw new HybrisException
                {
                    ErrorCode = 401,
                    ErrorDescription = "Service Credentials Not Configured.",
                    HttpStatus = HttpStatusCode.Unauthorized,
                    ErrorType = "Service Credentials Missing."
                };
            }


            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["HybrisClientSecret"]))
            {
                Client_Secret = ConfigurationManager.AppSettings["HybrisClientSecret"];
            }
            else
            {
                throw new HybrisException
                {
                    ErrorCode = 401,
                    ErrorDescription = "Service Credentials Not Configured.",
                    HttpStatus = HttpStatusCode.Unauthorized,
                    ErrorType = "Service Credentials Missing."
                };
            }

            // Reached only when all three settings are present. getToken skips the request when a
            // token is already stored, so later instances reuse it. If a fresh token can't be
            // obtained it throws, and the construction fails.
            getToken();

        }

        /// <summary>
        /// Sends a GET for the relative path and returns the body deserialized as T through
        /// Utility.Deserialize. No non-success status returns; each one leaves as a
        /// HybrisException, built by the status branches below.
        /// </summary>
        internal async Task<T> ServiceCall<T>(T EntityObj, string servicePath)
        {



            try
            {
                // A new HttpClient for each call, with the default timeout, disposed when the call
                // ends. The headers added below apply to this call only.
                using (var client = new HttpClient())
                {


                    client.BaseAddress = new Uri(BaseAddress);
                    client.DefaultRequestHeaders.Accept.Clear();
                    // Success bodies go to Utility.Deserialize, while 403 bodies are parsed with
                    // JsonConvert further down.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml")); //ACCEPT header  
                    client.DefaultRequestHeaders.Add("ECATUSER", SM_USER);
                    client.DefaultRequestHeaders.Add("PASSPHRASE", PASS_PHRASE);

                    LogHelper.WriteDebugLog("Service URL :" + BaseAddress + servicePath);

                        // Awaited, so a timeout reaches the 408 catch below; a failed send ends
                        // in the final catch as a 400 "Error Connecting To QuotePro."
                        HttpResponseMessage response = await client.GetAsync(servicePath);


                    // The body is read once and reused for logging, for the success result and for
                    // the error details below.
                    var sResponse = await response.Content.ReadAsStringAsync();
                    LogHelper.WriteDebugLog("Response Status:" + response.StatusCode + ",Service Response:" + sResponse.Replace("{", "").Replace("}", ""));
                    if (response.IsSuccessStatusCode)
                    {
                        return Utility.Deserialize<T>(sResponse);
                      
                    }
                    else
                    {

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            errorList errObj = Utility.Deserialize<errorList>(sResponse);

                            // The retry is allowed only while the static counter is zero.
                            // resetToken raises it and a successful retry clears it, so only an
                            // invalid-token error after a failed retry falls through to the 503.
                            if (TokenResetCount == 0 && errObj.errors.type == "InvalidTokenError")
                            {
                             
                                // The old token is kept so its text can be found in the path.
                                // Every public method puts the token in the query string, so
                                // "...&access_token=abc" becomes "...&access_token=xyz" after the
                                // reset.
                                var invalidToken = Token.HybrisToken;

                                // Always posts for a new token. If that fails it throws a
                                // HybrisException, which passes straight through the first catch
                                // below.
                                resetToken();

                                servicePath =
                                    servicePath.Replace(invalidToken, Token.HybrisToken);

                                LogHelper.WriteDebugLog("Service URL :" + BaseAddress + servicePath);

                                // A single retry with the same client and headers; there is no
                                // loop, so at most two requests are sent per call.
                                response = await client.GetAsync(servicePath);
                                LogHelper.WriteDebugLog("Response Status:" + response.StatusCode + ",Service Response:" + sResponse.Replace("{", "").Replace("}", ""));

                                if (response.IsSuccessStatusCode)
                                {
                                    TokenResetCount = 0;
                                    return Utility.Deserialize<T>(await response.Content.ReadAsStringAsync());
                                }

                                var errorresponse = await response.Content.ReadAsStringAsync();

                                errObj =
                                    Utility.Deserialize<errorList>(errorresponse);

                                LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + ",Reason Phrase:" + response.ReasonPhrase + ",Content:" + errorresponse.Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                                // The retry with the new token also failed, so the error is
                                // reported as 401 with the server's error type.
                                throw new HybrisException
                                {
                                    ErrorCode = 401,
                                    ErrorDescription = "Error Generating Valid Token For QuotePro Service Call , Detail:" + errObj.errors.message,
                                    HttpStatus = HttpStatusCode.Unauthorized,
                                    ErrorType = errObj.errors.type
                                };
                            }

                            // Any other 401, whether a different error type or a token whose last
                            // reset was not followed by a successful retry, is reported as 503
                            // ServiceUnavailable with the parsed message and type.
                            LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + ",Reason Phrase:" + response.ReasonPhrase + "  ,Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                            throw new HybrisException
                            {
                                ErrorCode = 503,
                                ErrorDescription = "Error Generating Valid Token For QuotePro Service Call , Detail:" + errObj.errors.message,
                                HttpStatus = HttpStatusCode.ServiceUnavailable,
                                ErrorType = errObj.errors.type
                            };
                        }
                        // The 403 body is parsed as JSON into a list of errors. Each message goes
                        // on its own line after HybrisAuthError, so the user sees the pass-phrase
                        // prompt followed by the server's reasons.
                        if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            ForbiddenError errObj = JsonConvert.DeserializeObject<ForbiddenError>(sResponse);
                            var sb = new System.Text.StringBuilder();
                            foreach (var ex in errObj.errors)
                            {
                                sb.AppendLine(ex.message);
                            }
                            LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + ",Reason Phrase:" + response.ReasonPhrase + ",Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                            throw new HybrisException
                            {
                                ErrorCode = 403,
                                ErrorDescription = HybrisAuthError + "\r\n" + sb.ToString(),
                                HttpStatus = HttpStatusCode.Forbidden,
                                ErrorType = "Authentication Error."
                            };
                           
                        }
                        // 500 and 503 both become code 500 with the reason phrase; the response
                        // body is not included in the description.
                        if (response.StatusCode == HttpStatusCode.InternalServerError || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  ,Reason Phrase:" + response.ReasonPhrase + " ,Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                            throw new HybrisException
                            {
                                ErrorCode = 500,
                                ErrorDescription = response.ReasonPhrase + "Detail:Error Connecting To QuotePro.",
                                HttpStatus = HttpStatusCode.InternalServerError,
                                ErrorType = ""
                            };
                        }

                        // Any other status becomes 400, carrying the reason phrase and the raw
                        // body with its braces stripped.
                        LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  ,Reason Phrase:" + response.ReasonPhrase + " ,Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                        throw new HybrisException
                        {
                            ErrorCode = 400,
                            ErrorDescription = response.ReasonPhrase + "Detail:" + sResponse.Replace("{", "").Replace("}", ""),
                            HttpStatus = HttpStatusCode.BadRequest,
                            ErrorType = ""
                        };

                    }

                }

            }


            catch (HybrisException ex)
            {
                // This catch comes first so that exceptions built inside the try keep their codes,
                // instead of being rewrapped as a generic 400 by the last catch.
                LogHelper.WriteDebugLog(ex.ErrorType + "-" + ex.ErrorDescription + "-" + ex.Message + "-" + ex.InnerException);
                throw ex;
            }

            catch (TaskCanceledException tce)
            {
                // A cancelled request becomes 408, with the service path appended to the message.
                LogHelper.WriteDebugLog(tce.Message + "-" + tce.InnerException);
                throw new HybrisException
                {
                    ErrorCode = 408,
                    ErrorDescription = tce.Message + "Detail:" + servicePath,
                    HttpStatus = HttpStatusCode.RequestTimeout,
                    ErrorType = ""
                };

            }
            catch (SerializationException sex)
            {
                // A deserialization failure becomes 400, carrying the serializer's message.
                LogHelper.WriteDebugLog("Service Path :" + servicePath + ",Error :" + sex.Message + ",Exception detail " + sex.InnerException);
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "SerializationException\r\n Detail:" + sex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };

            }
            catch (Exception ex)
            {
                // Anything else, including a failed send, becomes 400 with the exception
                // message after a fixed connection prefix.
                LogHelper.WriteDebugLog(ex.Message + "-" + ex.InnerException);
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "Error Connecting To QuotePro. " + ex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };

            }
        }
        /// <summary>
        /// Follows the same flow as ServiceCall, but POSTs postBody as UTF-8 application/xml. There
        /// are two differences: the client has no time limit, and the final 400 takes its message
        /// and type from a parsed error list instead of the raw body.
        /// </summary>
        internal async Task<T> ServicePost<T>(T EntityObj, string servicePath,string postBody)
        {

         

            try
            {
                
                using (var client = new HttpClient())
                {
                    // With an infinite timeout, HttpClient itself never cancels the post however
                    // long the server takes.
                    client.Timeout = TimeSpan.FromMilliseconds(System.Threading.Timeout.Infinite);

                    
                    client.BaseAddress = new Uri(BaseAddress);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml")); //ACCEPT header  
                    client.DefaultRequestHeaders.Add("ECATUSER", SM_USER);

                    client.DefaultRequestHeaders.Add("PASSPHRASE", PASS_PHRASE);

                   
                    // This inner try maps cancellation to 408. That HybrisException then passes
                    // through the outer HybrisException catch, which logs it again and rethrows
                    // it.
                    try
                    {

                        LogHelper.WriteDebugLog("Service URL :" +BaseAddress + servicePath);
                        LogHelper.WriteDebugLog("POST Body (content) :" + postBody);
                        // Logs the URL and the full XML body before sending. The call blocks on
                        // .Result.
                        HttpResponseMessage response = client.PostAsync(servicePath, new StringContent(postBody, System.Text.Encoding.UTF8, "application/xml")).Result;
                        var sResponse = await response.Content.ReadAsStringAsync();
                        LogHelper.WriteDebugLog("Response Status :" + response.StatusCode+ "POST Response (content) :" + sResponse.Replace("{", "").Replace("}", ""));
                        if (response.IsSuccessStatusCode)
                        {
                             return Utility.Deserialize<T>(sResponse);
                        

                        }
                        else
                        {
                           
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                errorList errObj = Utility.Deserialize<errorList>(sResponse);

                                // Same single-retry rule as the GET helper: only an
                                // InvalidTokenError, and only while the reset counter is zero.
                                if (TokenResetCount == 0 && errObj.errors.type == "InvalidTokenError")
                                {
                                    var invalidToken = Token.HybrisToken;

                                    resetToken();

                                    servicePath =
                                        servicePath.Replace(invalidToken, Token.HybrisToken);

                                    // Resends the same body in a new StringContent to the path,
                                    // which now carries the new token.
                                    response = client.PostAsync(servicePath, new StringContent(postBody, System.Text.Encoding.UTF8, "application/xml")).Result;

                                    
                                    // The retry's body is read before its status is checked, so it
                                    // serves both as the success result and as the source of the
                                    // error details.
                                    var errorresponse = await response.Content.ReadAsStringAsync();

                                    if (response.IsSuccessStatusCode)
                                    {
                                        TokenResetCount = 0;
                                        return Utility.Deserialize<T>(errorresponse);
                                    }
                                    errObj =
                                        Utility.Deserialize<errorList>(errorresponse);

                                    LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  Reason Phrase:" + response.ReasonPhrase + "  Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                                    // The retry also failed, so the error is reported as 401 using
                                    // the message and type parsed from the retry's body.
                                    throw new HybrisException
                                    {
                                        ErrorCode = 401,
                                        ErrorDescription = "Error Generating Valid Token For QuotePro Service Call , Detail:" + errObj.errors.message,
                                        HttpStatus = HttpStatusCode.Unauthorized,
                                        ErrorType = errObj.errors.type
                                    };
                                }


                                LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  Reason Phrase:" + response.ReasonPhrase + "  Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                                // A 401 that isn't eligible for retry becomes 503, the same as in
                                // the GET helper.
                                throw new HybrisException
                                {
                                    ErrorCode = 503,
                                    ErrorDescription = "Error Generating Valid Token For QuotePro Service Call , Detail:" + errObj.errors.message,
                                    HttpStatus = HttpStatusCode.ServiceUnavailable,
                                    ErrorType = errObj.errors.type
                                };
                            }
                            if (response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                // Same 403 handling as the GET helper, except that the server's
                                // messages are wrapped in parentheses after HybrisAuthError.
                                ForbiddenError errObj = JsonConvert.DeserializeObject<ForbiddenError>(sResponse);
                                var sb = new System.Text.StringBuilder();
                                foreach(var ex in errObj.errors)
                                {
                                    sb.AppendLine(ex.message);
                                }
                              
                                LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  Reason Phrase:" + response.ReasonPhrase + "  Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                                throw new HybrisException
                                {
                                    ErrorCode = 403,
                                    ErrorDescription = HybrisAuthError + "\r\n ( "+ sb.ToString()+")",
                                    HttpStatus = HttpStatusCode.Forbidden,
                                    ErrorType = "Authentication Error."
                                };
                            }

                            // 500 and 503 collapse to code 500 carrying only the reason phrase.
                            if( response.StatusCode == HttpStatusCode.InternalServerError|| response.StatusCode == HttpStatusCode.ServiceUnavailable )
                            {
                                LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  ,Reason Phrase:" + response.ReasonPhrase + " ,Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                                throw new HybrisException
                                {
                                    ErrorCode = 500,
                                    ErrorDescription = response.ReasonPhrase + "Detail:Error Connecting To QuotePro.",
                                    HttpStatus = HttpStatusCode.InternalServerError,
                                    ErrorType = ""
                                };
                            }

                            // Any other status expects the body to parse as an error list, whose
                            // message and type fill the 400.
                            errorList Errorresult =
                                   Utility.Deserialize<errorList>(sResponse);
                            LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  Reason Phrase:" + response.ReasonPhrase + "  Content:" + response.Content.ToString().Replace("{", "").Replace("}", "") + "  Url:" + response.RequestMessage.RequestUri.AbsoluteUri);
                            throw new HybrisException
                            {
                                ErrorCode = 400,
                                ErrorDescription = response.ReasonPhrase + "Detail:" + Errorresult.errors.message,
                                HttpStatus = HttpStatusCode.BadRequest,
                                ErrorType = Errorresult.errors.type
                            };

                        }
                      

                    }
                    catch (TaskCanceledException tce)
                    {
                        LogHelper.WriteDebugLog(tce.Message + "-" + tce.InnerException);
                        throw new HybrisException
                        {
                            ErrorCode = 408,
                            ErrorDescription = tce.Message + "Detail:" + servicePath,
                            HttpStatus = HttpStatusCode.RequestTimeout,
                            ErrorType = ""
                        };

                    }

                }



            }
            catch (HybrisException ex)
            {
                // HybrisExceptions from the status branches and the inner 408 catch are logged and
                // rethrown here, so the catches below never rewrap them.
                LogHelper.WriteDebugLog(ex.ErrorType + "-" + ex.ErrorDescription + "-" + ex.Message + "-" + ex.InnerException);
                throw ex;
            }
            catch (SerializationException sex)
            {
                // A deserialization failure becomes 400 with the serializer's message.
                LogHelper.WriteDebugLog("Service Path :" + servicePath + "Error :" + sex.Message + "Exception detail " + sex.InnerException);
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "SerializationException\r\n Detail:" + sex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };

            }
            catch (Exception ex)
            {
                // Any other failure, including a wrapped send error from .Result, becomes 400 with
                // a fixed connection prefix.
                LogHelper.WriteDebugLog(ex.Message + "-" + ex.InnerException);
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "Error Connecting To QuotePro. " + ex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };
            }
        }

        /// <summary>
        /// Lists projects between the two dates. They go into the query string exactly as given,
        /// with no encoding or format check here, so callers must pass strings the service accepts.
        /// </summary>
        public async Task<projects> GetHybisProject(string afterDate, string beforeDate

            )
        {
            projects HybrisPro = null;
            string svcPath = string.Format(@"crmwebservices/projects?after={0}&before={1}&access_token={2}",
            afterDate, beforeDate, Token.HybrisToken);
            HybrisPro = await ServiceCall<projects>(HybrisPro, svcPath);
            return HybrisPro;

        }

        /// <summary>
        /// URL-encodes the name before putting it in the path. HttpUtility encodes a space as '+',
        /// so "North Wing" becomes "North+Wing". The dates are inserted unencoded.
        /// </summary>
        public async Task<projects> SearchHybisProject(string projectName, string afterDate, string beforeDate)
        {
            projectName = System.Web.HttpUtility.UrlEncode(projectName);
            projects HybrisPro = null;
            string svcPath = string.Format("crmwebservices/projects/search/{0}?after={1}&before={2}&access_token={3}",
                projectName, afterDate, beforeDate, Token.HybrisToken);
            HybrisPro = await ServiceCall<projects>(HybrisPro, svcPath);
            return HybrisPro;

        }

        /// <summary>
        /// The same search without a date range; only the encoded name and the token go into the
        /// path.
        /// </summary>
        public async Task<projects> SearchHybisProject(string projectName)
        {
            projectName = System.Web.HttpUtility.UrlEncode(projectName);
            projects HybrisPro = null;
            string svcPath = string.Format("crmwebservices/projects/search/{0}?access_token={1}",
                projectName, Token.HybrisToken);
            HybrisPro = await ServiceCall<projects>(HybrisPro, svcPath);
            return HybrisPro;

        }

        /// <summary>
        /// Reads the quotes under one project. The id is inserted into the path unencoded.
        /// </summary>
        public async Task<quotes> GetQuotes(string hybrisProjectId)
        {
            quotes HybrisQuotes = null;
            string svcPath = string.Format("crmwebservices/projects/{0}/quotes?access_token={1}",
            hybrisProjectId, Token.HybrisToken);
            HybrisQuotes = await ServiceCall<quotes>(HybrisQuotes, svcPath);
            return HybrisQuotes;

        }

        /// <summary>
        /// Reads all tags for one quote of one project. Both ids are inserted unencoded.
        /// </summary>
        public async Task<tags> GetHybisTags(string HybrisProjectId, string hybrisQuoteUID)
        {
            tags HybrisTags = null;
            string svcPath =
                string.Format("crmwebservices/projects/{0}/quotes/{1}/tags?access_token={2}", HybrisProjectId,
                    hybrisQuoteUID, Token.HybrisToken);
            HybrisTags = await ServiceCall<tags>(HybrisTags, svcPath);
            return HybrisTags;
        }

        /// <summary>
        /// Reads a single tag and deserializes it as HybrisEntity through the GET helper.
        /// </summary>
        public async Task<HybrisEntity> GetHybisTag(string HybrisProjectId,string hybrisQuoteUID, string hybrisTagId)
        {
            HybrisEntity objHybisTag = null;

            string svcPath = string.Format("crmwebservices/projects/{0}/quotes/{1}/tags/{2}?access_token={3}", HybrisProjectId, hybrisQuoteUID, hybrisTagId, Token.HybrisToken);
            objHybisTag = await ServiceCall<HybrisEntity>(objHybisTag, svcPath);
            return objHybisTag;
        }

        /// <summary>
        /// Posts the caller-built XML unchanged to the submit-tag endpoint. The reply is
        /// deserialized as HybrisEntity, and errors follow the POST helper's rules.
        /// </summary>
        public async Task<HybrisEntity> SubmitTagsToHybris(string sHybrisxml)
        {
       
            HybrisEntity objHybisTag = null;
            string svcPath = string.Format("crmwebservices/projects/submit-tag?access_token={0}", Token.HybrisToken);
            objHybisTag = await ServicePost< HybrisEntity>(objHybisTag, svcPath,sHybrisxml);
            return objHybisTag;
        }

        /// <summary>
        /// Requests a client-credentials token only when none is stored, so repeated calls do
        /// nothing once a token exists. An expired stored token is not detected here; the
        /// invalid-token retry in the service helpers handles it.
        /// </summary>
        public void getToken()
        {
            // Relies on BaseAddress ending with a slash, since the token path is appended by plain
            // concatenation.
            string BaseUrl = BaseAddress + @"authorizationserver/oauth/token";
            if (String.IsNullOrEmpty(Token.HybrisToken))
            {
                JsonDeserializer deserial = new JsonDeserializer();
                var client = new RestClient(BaseUrl);


                var request = new RestRequest(Method.POST);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                // Sends the id and secret as a form-encoded body with
                // grant_type=client_credentials.
                request.AddParameter("application/x-www-form-urlencoded", "grant_type=client_credentials&client_id=" + Client_Id + "&client_secret=" + Client_Secret, ParameterType.RequestBody);

                try
                {

                    LogHelper.WriteDebugLog("Method Name : getToken() , Service URL :" + BaseUrl );
                    // Logs the grant type and client id only; the secret is left out of this line.
                    LogHelper.WriteDebugLog("Token Request Paramaters:" + "grant_type=client_credentials&client_id=" + Client_Id);
                    IRestResponse response = client.Execute(request);

                    LogHelper.WriteDebugLog("Response Status:" + response.ResponseStatus +",Service Response :"+ response.Content.Replace("{","").Replace("}",""));
                    // Only 200 counts as success. Any other status, including other 2xx codes,
                    // ends in the 401 branch below unless it is 500 or 503.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // Stores the token in the static Token.HybrisToken, where every public
                        // method reads it when building its path.
                        Token.HybrisToken = deserial.Deserialize<Rootobject>(response).access_token;
                    }
                    else if (response.StatusCode == HttpStatusCode.InternalServerError
                            || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  ,Reason Phrase:" + response.ErrorMessage + " ,Content:" + response.Content.Replace("{", "").Replace("}", "") + ",Token  Url:" + BaseUrl);
                        throw new HybrisException
                        {
                            ErrorCode = 500,
                            ErrorDescription = "Error Connecting To QuotePro.",
                            HttpStatus = HttpStatusCode.InternalServerError,
                            ErrorType = ""
                        };
                    }
                    else
                    {

                        // Prefers the inner exception text when RestSharp recorded one; this text
                        // is used only in the log line.
                        var msg = string.Empty;
                        if (response.ErrorException != null && response.ErrorException.InnerException != null)
                        { msg = "Method Name : getToken(), " + Convert.ToString(response.ErrorException.InnerException); }
                        else
                        { msg = "Method Name : getToken(), " + response.ErrorMessage; }

                        LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + " ,Error Message" + response.ErrorMessage + " ,Content:" + msg + ",Token  Url:" + BaseUrl);
                        // RestSharp's error message serves as both the detail and the error type;
                        // it may be empty when the server simply answered with an error status.
                        throw new HybrisException
                        {
                            ErrorCode = 401,
                            ErrorDescription = "Error Generating Valid Token For QuotePro Service Call." + response.ErrorMessage,
                            HttpStatus = HttpStatusCode.Unauthorized,
                            ErrorType = response.ErrorMessage
                        };
                    }
                }
                catch (HybrisException ex)
                {
                    // Rethrows the codes built above unchanged, so the general catch doesn't turn
                    // them into 400s.
                    LogHelper.WriteDebugLog("Method Name : getToken()  , " + ex.InnerException + "Token  Url:" + BaseUrl);
                    throw ex;
                }
				catch (SerializationException sex)
                {
                    // A failure while deserializing the token response becomes 400 with the
                    // serializer's message.
                    LogHelper.WriteDebugLog("Method Name : getToken()  , " + sex.Message + "Exception detail " + sex.InnerException);
                    throw new HybrisException
                    {
                        ErrorCode = 400,
                        ErrorDescription = "SerializationException\r\n Detail:" + sex.Message,
                        HttpStatus = HttpStatusCode.BadRequest,
                        ErrorType = ""
                    };
                }
				catch (Exception ex)
                {
                    // Any other failure, such as an exception while building the log text, becomes
                    // 400.
                    LogHelper.WriteDebugLog("Method Name : getToken()  , " + ex.InnerException + "Token  Url:" + BaseUrl);
                    throw new HybrisException
                    {
                        ErrorCode = 400,
                        ErrorDescription = "Error Connecting To QuotePro. " + ex.Message,
                        HttpStatus = HttpStatusCode.BadRequest,
                        ErrorType = ""
                    };
                }
            }
        }


        /// <summary>
        /// Unlike getToken, always requests a new token and overwrites the stored one. The service
        /// helpers call it on an invalid-token 401 and then swap the old token for the new one in
        /// their paths.
        /// </summary>
        public void resetToken()
        {
            string BaseUrl = BaseAddress + @"authorizationserver/oauth/token";


            JsonDeserializer deserial = new JsonDeserializer();
            var client = new RestClient(BaseUrl);


            var request = new RestRequest(Method.POST);
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("content-type", "application/x-www-form-urlencoded");
            request.AddParameter("application/x-www-form-urlencoded", "grant_type=client_credentials&client_id=" + Client_Id + "&client_secret=" + Client_Secret, ParameterType.RequestBody);

            try
            {
                LogHelper.WriteDebugLog("Method Name : ResetToken() , Service URL :" + BaseUrl);
                LogHelper.WriteDebugLog("Token Request Paramaters:" + "grant_type=client_credentials&client_id=" + Client_Id);
                IRestResponse response = client.Execute(request);

                LogHelper.WriteDebugLog("Response Status:" + response.ResponseStatus + ",Service Response:" + response.Content.Replace("{", "").Replace("}", ""));
                // Only a 200 stores the new token and raises the counter. Any failure leaves both
                // unchanged and throws.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Token.HybrisToken = deserial.Deserialize<Rootobject>(response).access_token;
                    // The helpers stop retrying invalid-token 401s until a retry with this token
                    // succeeds.
                    TokenResetCount++;


                }
                else if (response.StatusCode == HttpStatusCode.InternalServerError
                  || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {

                    LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  ,Reason Phrase:" + response.ErrorMessage + " ,Content:" + response.Content.Replace("{", "").Replace("}", "") + ",Token  Url:" + BaseUrl);
                    throw new HybrisException
                    {
                        ErrorCode = 500,
                        ErrorDescription = "Error Connecting To QuotePro.",
                        HttpStatus = HttpStatusCode.InternalServerError,
                        ErrorType = ""
                    };
                }
                else
                {
                    var msg = string.Empty;
                    if (response.ErrorException != null && response.ErrorException.InnerException != null)
                    { msg = "Method Name : resetToken(), " + response.ErrorException.InnerException.ToString(); }
                    else
                    { msg = "Method Name : resetToken(), " + response.ErrorMessage; }
                    LogHelper.WriteDebugLog("Service Status:" + response.StatusCode + "  Error Message" + response.ErrorMessage + "  Content:" + msg + "Token  Url:" + BaseUrl);
                    // Reported as 401 with RestSharp's error message; the helper that called the
                    // reset lets this exception through unchanged.
                    throw new HybrisException
                    {
                        ErrorCode = 401,
                        ErrorDescription = "Error Regenerating Valid Token For QuotePro Service Call." + response.ErrorMessage,
                        HttpStatus = HttpStatusCode.Unauthorized,
                        ErrorType = response.ErrorMessage
                    };

                }
            }
            catch (HybrisException ex)
            {
                // Rethrows the 500 or 401 built above without rewrapping it.
                LogHelper.WriteDebugLog("Method Name : resetToken()  , " + ex.InnerException + "Token  Url:" + BaseUrl);
                throw ex;
            }
			catch (SerializationException sex)
            {
                LogHelper.WriteDebugLog("Method Name : resetToken()  , " + sex.Message + "Exception detail " + sex.InnerException);
                // A failure while deserializing the token response becomes 400.
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "SerializationException\r\n Detail:" + sex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };
            }

			catch (Exception ex)
            {
                LogHelper.WriteDebugLog("Method Name : resetToken()  , " + ex.InnerException + "Token  Url:" + BaseUrl);
                // Any other failure during the reset becomes 400 with a fixed connection prefix.
                throw new HybrisException
                {
                    ErrorCode = 400,
                    ErrorDescription = "Error Connecting To QuotePro. " + ex.Message,
                    HttpStatus = HttpStatusCode.BadRequest,
                    ErrorType = ""
                };
            }
        }

    }
    }
