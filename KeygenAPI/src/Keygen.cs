/*
 * Wraps calls to the Keygen licensing API and turns its JSON:API responses into plain objects.
 * Each operation builds a request with GetRequest, adds a bearer token when needed, sends it
 * through a fresh client from GetClient and either returns the raw body or hands it to
 * LicenseDetails. LicenseDetails parses the body into the Elements types. It then copies selected
 * fields out and re-parses the free-form metadata to recover pending and completed activation
 * lists. The static helpers share no state beyond the two constants and the KEYGEN_URL environment
 * variable.
 */
using KeygenAPI.Elements;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static KeygenAPI.DataAccessLayer;

namespace KeygenAPI
{
    /// <summary>
    /// Minimal typed view of a response, used only as the target type of Execute&lt;Document&gt; in
    /// ValidateLicense; the using static directive lets Keygen name Document without qualification.
    /// </summary>
    public class DataAccessLayer
    {
        public class Attributes
        {
            public DateTime Expiry { get; set; }
        }

        public class Data
        {
            public string ID { get; set; }

            public Attributes Attributes { get; set; }
        }

        public class Error
        {
            public string Title { get; set; }
            public string Detail { get; set; }
            public string Code { get; set; }
        }

        public class Meta
        {
            public string Detail { get; set; }
            public string Code { get; set; }
            public bool Valid { get; set; }
        }

        public class Document
        {
            public Meta Meta { get; set; }
            public Data Data { get; set; }

            /// <summary>
            /// Left null when the response carries no errors key, so callers must null-check before
            /// iterating.
            /// </summary>
            public List<Error> Errors { get; set; }
        }
    }

    public class Keygen
    {
        /// <summary>
        /// Every request path is appended to a base address that embeds this account id.
        /// </summary>
        private const string KEYGEN_ACCOUNT_ID = "YOUR_KEYGEN_ACCOUNT_ID";
        private const string KEYGEN_ACCESS_TOKEN = "YOUR_KEYGEN_ACCESS_TOKEN";

        /// <summary>
        /// Mutates the request it is given and returns that same instance, so callers can reassign
        /// or chain; ValidateLicense does not use it, while the two write operations do.
        /// </summary>
        public static RestRequest AddAuthentication(RestRequest request)
        {
            request.AddHeader("Authorization", $"Bearer {KEYGEN_ACCESS_TOKEN}");

            return request;
        }

        /// <summary>
        /// A new client is built on every call, so no connection or option state carries over
        /// between requests. The base address is KEYGEN_URL when set, otherwise the public API
        /// host, followed by /v1/accounts/{account id}.
        /// </summary>
        public static RestClient GetClient()
        {
            // Create the client
            RestClient client = new RestClient(
                new RestClientOptions($"{System.Environment.GetEnvironmentVariable("KEYGEN_URL") ?? "https://api.keygen.sh"}/v1/accounts/{KEYGEN_ACCOUNT_ID}")
                {
                    ThrowOnAnyError = true,
                    Timeout = TimeSpan.FromSeconds(10),
                });

            return client;
        }

        /// <summary>
        /// Default overload: requests built without an explicit method are sent as POST.
        /// </summary>
        public static RestRequest GetRequest(string requestURL)
        {
            return GetRequest(requestURL, Method.Post);
        }

        public static RestRequest GetRequest(string requestURL, Method method)
        {
            RestRequest request = new RestRequest(requestURL, method);
            // Both headers use the JSON:API media type, which the service expects for bodies and
            // replies.
            request.AddHeader("Content-Type", "application/vnd.api+json");
            request.AddHeader("Accept", "application/vnd.api+json");

            return request;
        }

        /// <summary>
        /// Sends the key in the meta object, following the request shape of the validate-key
        /// action. The reply is first mapped onto Document only to test that a body was parsed. The
        /// raw text is then parsed again by LicenseDetails. Null is returned when no Document could
        /// be produced.
        /// </summary>
        public async Task<LicenseDetails> ValidateLicense(string licenseKey)
        {
            // Create the request
            RestRequest request = GetRequest("licenses/actions/validate-key");

            // Set the body of the request
            request.AddJsonBody(new
            {
                meta = new
                {
                    key = licenseKey
                }
            });

            var response = GetClient().Execute<Document>(request);

            if (response.Data != null)
            {
                // The full raw content is passed on because Document holds only a few fields,
                // while LicenseDetails needs the relationships and metadata.
                return new LicenseDetails(response.Content);
            }
            if (response.Data?.Errors != null)
            {
                response.Data.Errors.ForEach(err =>
                {

                });
            }

            return null;
        }

        /// <summary>
        /// Sends a PATCH whose metadata carries a timestamp from the local clock in the current
        /// culture's long date and time formats, plus both lists joined with commas. For example,
        /// Completed ["a","b"] becomes "a,b". An item that itself contains a comma would later
        /// split into two. Returns the raw response body without parsing it.
        /// </summary>
        public static string ReplaceLicenseMetadata(string licenseID, List<string> Pending, List<string> Completed)
        {
            // Create the request
            RestRequest request = GetRequest("licenses/" + licenseID, Method.Patch);
            request = AddAuthentication(request);

            RestClient client = GetClient();

            // Set the body of the request
            request.AddJsonBody(new
            {
                data = new
                {
                    type = "licenses",
                    attributes = new
                    {
                        metadata = new
                        {
                            last_update = ($"{DateTime.Now.ToLongDateString()} - {DateTime.Now.ToLongTimeString()}"),
                            completed = string.Join(",", Completed),
                            pending = string.Join(",", Pending)
                        }
                    }
                }
            });

            var response = client.Execute(request);

            return response.Content;
        }


        /// <summary>
        /// Parses the text into Root with no further mapping, unlike LicenseDetails, which flattens
        /// the same shape.
        /// </summary>
        public static Root GetLicenseData(string json)
        {
            return JsonConvert.DeserializeObject<Root>(json);
        }

        /// <summary>
        /// Asks the service to raise the license's usage count by exactly one and returns the raw
        /// response body.
        /// </summary>
        public static string IncrementLicenseUses(string licenseID)
        {
            // Create the request
            RestRequest request = GetRequest("licenses/" + licenseID + "/actions/increment-usage");
            request = AddAuthentication(request);

            RestClient client = GetClient();

            // Set the body of the request
            request.AddJsonBody(new
            {
                meta = new
                {
                    increment = 1,
                }
            });

            var response = client.Execute(request);

            return response.Content;
        }
    }

    public class LicenseDetails
    {
        /// <summary>
        /// Target of the second parse in the LicenseDetails constructor. Each comma-separated
        /// string is split into its matching list by the setters below.
        /// </summary>
        public class Activations
        {
            public List<string> Completed { get; set; } = new List<string>();
            public List<string> Pending { get; set; } = new List<string>();
            private string pendingBack;
            private string completedBack;

            /// <summary>
            /// Setting the string appends to Pending instead of replacing it, trimming items and
            /// skipping ones already present. For example, "d1, d2,d1" yields ["d1","d2"]. An empty
            /// string splits into one empty item, so Pending becomes [""].
            /// </summary>
            public string pending { get => pendingBack; set
                {
                    pendingBack = value;
                    foreach (var item in value.Split(','))
                    {
                        if(!Pending.Contains(item.Trim()))
                        {
                            Pending.Add(item.Trim());
                        }
                    }
                } }

            /// <summary>
            /// Same splitting rule as pending, applied to Completed; the raw string is kept in
            /// completedBack.
            /// </summary>
            public string completed { get => completedBack; set
                {
                    completedBack = value;
                    foreach (var item in value.Split(','))
                    {
                        if (!Completed.Contains(item.Trim()))
                        {
                            Completed.Add(item.Trim());
                        }
                    }
                } }
            public string last_update { get; set; }
        }

        public class CurrentState
        {
            public Activations activations { get; set; }
        }

        public DateTime Expiry { get; set; }
        public string ID { get; set; }
        public string Title { get; set; }
        public List<string> Completed { get; set; } = new List<string>();
        public List<string> Pending { get; set; } = new List<string>();
        public string Policy { get; set; }
        public string ProductCode { get; set; }
        /// <summary>
        /// Maps exactly one fixed product id to a display name. Any other id, including null or
        /// empty, gives "Unknown Product".
        /// </summary>
        public string Product
        {
            get
            {
                if (!string.IsNullOrEmpty(ProductCode) &&
                    ProductCode == "b814f6a9-6944-4dd8-b848-f25545f3f037")
                {
                    return "FS-II Wireless";
                }
                return "Unknown Product";
            }
        }
        public bool Valid { get; set; }
        public int Uses { get; set; }
        public int MaxUses { get; set; }
        public bool Suspended { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// A null or empty body leaves every property at its default. Otherwise the text is parsed
        /// as a license document, and flat fields are copied out of data, meta and the product and
        /// policy relationships.
        /// </summary>
        public LicenseDetails(string json)
        {
            if (!string.IsNullOrEmpty(json))
            {
                Root currentInformation = JsonConvert.DeserializeObject<Root>(json);

                // Without a data object, for example in an error reply, nothing is copied and the
                // defaults remain.
                if (currentInformation.data != null)
                {
                    ID = currentInformation.data.id;
                    Valid = currentInformation.meta.valid;
                    Title = currentInformation.data.attributes.name;
                    Uses = currentInformation.data.attributes.uses;
                    MaxUses = currentInformation.data.attributes.maxUses;
                    Suspended = currentInformation.data.attributes.suspended;
                    Status = currentInformation.data.attributes.status;
                    // Reads the id nested under relationships.product.data; the next line does the
                    // same for policy.
                    ProductCode = currentInformation.data.relationships.product.data.id;
                    Policy = currentInformation.data.relationships.policy.data.id;
                    Expiry = currentInformation.data.attributes.expiry;

                    // Metadata is held as an untyped object, which Newtonsoft fills with a JSON
                    // token. Its text form is parsed again as CurrentState, so only an activations
                    // object inside metadata fills the lists. For example,
                    // {"activations":{"pending":"d1","completed":"d2"}} gives Pending ["d1"] and
                    // Completed ["d2"].
                    if (currentInformation.data.attributes.metadata != null)
                    {
                        try
                        {
                            CurrentState currentState = JsonConvert.DeserializeObject<CurrentState>
                                (currentInformation.data.attributes.metadata.ToString());
                            if (currentState.activations != null)
                            {
                                Completed = currentState.activations.Completed;
                                Pending = currentState.activations.Pending;
                            }

                        }
                        catch (Exception e)
                        {
                            // A failure in this second parse is only written to the console, so
                            // the license fields already copied survive and the lists stay empty.
                            System.Console.WriteLine(e.Message);
                        }
                    }
                }
            }
        }
    }
}

namespace KeygenAPI.Elements
{
    public class Account
    {
        public Links links { get; set; }
        public Data data { get; set; }
    }

    /// <summary>
    /// Field names follow the service's camelCase keys; properties typed object take whatever JSON
    /// value arrives, including null.
    /// </summary>
    public class Attributes
    {
        public string name { get; set; }
        public string key { get; set; }
        public DateTime expiry { get; set; }
        public string status { get; set; }
        public int uses { get; set; }
        public bool suspended { get; set; }
        public string scheme { get; set; }
        public bool encrypted { get; set; }
        public bool strict { get; set; }
        public bool floating { get; set; }
        /// <summary>
        /// The @ prefix is needed because protected is a C# keyword; the JSON key is still
        /// "protected".
        /// </summary>
        public bool @protected { get; set; }
        public object version { get; set; }
        public int maxMachines { get; set; }
        public object maxProcesses { get; set; }
        public object maxUsers { get; set; }
        public object maxCores { get; set; }
        public int maxUses { get; set; }
        public bool requireHeartbeat { get; set; }
        public bool requireCheckIn { get; set; }
        public DateTime lastValidated { get; set; }
        public object lastCheckIn { get; set; }
        public object nextCheckIn { get; set; }
        public object lastCheckOut { get; set; }
        public object metadata { get; set; }
        public DateTime created { get; set; }
        public DateTime updated { get; set; }
    }

    public class Data
    {
        public string id { get; set; }
        public string type { get; set; }
        public Attributes attributes { get; set; }
        public Relationships relationships { get; set; }
        public Links links { get; set; }
    }

    public class Entitlements
    {
        public Links links { get; set; }
    }

    public class Environment
    {
        public Links links { get; set; }
        public object data { get; set; }
    }

    public class Group
    {
        public Links links { get; set; }
        public object data { get; set; }
    }

    public class Links
    {
        public string related { get; set; }
        public string self { get; set; }
    }

    public class Machines
    {
        public Links links { get; set; }
        public Meta meta { get; set; }
    }

    /// <summary>
    /// Shared by the top-level reply, where valid, detail and code describe the validation result,
    /// and by the machines and users relationships, which carry count-style fields.
    /// </summary>
    public class Meta
    {
        public int count { get; set; }
        public int cores { get; set; }
        public DateTime ts { get; set; }
        public bool valid { get; set; }
        public string detail { get; set; }
        public string code { get; set; }
    }

    /// <summary>
    /// A public field rather than a property, starting as an empty list so it is never null before
    /// deserialization.
    /// </summary>
    public class Metadata
    {
        public List<Activation> activations = new List<Activation>();
    }

    public class Activation
    {
        public string deviceId { get; set; }
        public string date { get; set; }
        public string computer { get; set; }
        public string status { get; set; }
    }

    public class Policy
    {
        public Links links { get; set; }
        public Data data { get; set; }
    }

    public class Product
    {
        public Links links { get; set; }
        public Data data { get; set; }
    }

    public class Relationships
    {
        public Account account { get; set; }
        public Environment environment { get; set; }
        public Product product { get; set; }
        public Policy policy { get; set; }
        public Group group { get; set; }
        public Users users { get; set; }
        public Machines machines { get; set; }
        public Tokens tokens { get; set; }
        public Entitlements entitlements { get; set; }
        public User user { get; set; }
    }

    /// <summary>
    /// Top-level shape of a single-license reply, consumed by GetLicenseData and the LicenseDetails
    /// constructor.
    /// </summary>
    public class Root
    {
        public Data data { get; set; }
        public Meta meta { get; set; }
    }

    public class Tokens
    {
        public Links links { get; set; }
    }

    public class User
    {
        public Links links { get; set; }
        public object data { get; set; }
    }

    public class Users
    {
        public Links links { get; set; }
        public Meta meta { get; set; }
    }
}
