/*
 * Wraps a clinic-management REST API. Most calls turn a resource path, plus optional filters, sort
 * fields and paging, into a relative URL. They then build an authenticated JSON GET, POST or
 * DELETE request, send it on a short-lived HTTP client and deserialize the JSON reply with
 * Newtonsoft. Relative paths are joined to the configurable endpoint and base path, while absolute
 * URLs taken from links in earlier responses are sent unchanged, which is how link-following and
 * next/previous paging work. APIKey must be set before any relative request, because request
 * building checks it. List calls return one page, and callers walk further pages with ListNext
 * until it returns null; attachments go through a two-step upload-then-register flow.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RadZen.Common.ClinikoAPI.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace RadZen.Common.ClinikoAPI
{
    public class ClinikoClient : IClinikoClient
    {
        /// <summary>
        /// Resource path segments relative to the base path; the patient segment is also used to
        /// build nested paths such as a patient's medical alerts or presigned post.
        /// </summary>
        private class SchemaNames
        {
            public const string PATIENTS = "patients";
            public const string PATIENT_ATTACHMENTS = "patient_attachments";
            public const string PRACTITIONERS = "practitioners";
            public const string BUSINESSES = "businesses";
            public const string ATTENDEES = "attendees";
            public const string APPOINTMENT_TYPES = "appointment_types";
            public const string GROUP_APPOINTMENTS = "group_appointments";
            public const string INDIVIDUAL_APPOINTMENTS = "individual_appointments";
            public const string BOOKINGS = "bookings";
            public const string CONTACTS = "contacts";
            public const string INVOICES = "invoices";
            public const string INVOICE_ITEMS = "invoice_items";
            public const string BILLABLE_ITEMS = "billable_items";
            public const string PRODUCTS = "products";
            public const string TAXES = "taxes";
        }

        /// <summary>
        /// Used only to log attachment uploads at debug level.
        /// </summary>
        private readonly ILogger<ClinikoClient> logger;
        /// <summary>
        /// May be null; GetHttpClient then constructs a client directly instead.
        /// </summary>
        private readonly IHttpClientFactory httpClientFactory;

        /// <summary>
        /// Sent as the Basic-auth user name with an empty password; CreateRequest refuses any
        /// relative request while this is null or empty.
        /// </summary>
        public string APIKey { get; set; }
        /// <summary>
        /// Root that the base path and relative paths are appended to; trailing slashes are trimmed
        /// before joining.
        /// </summary>
        public string APIEndpoint { get; set; } = "https://api.cliniko.com/";
        /// <summary>
        /// Inserted between the endpoint and every relative path, with slashes trimmed on both
        /// ends.
        /// </summary>
        public string APIBasePath { get; set; } = "v1";

        /// <summary>
        /// Combined with the contact constant into the User-Agent header of every request, as the
        /// name followed by the contact in parentheses.
        /// </summary>
        private const string VENDOR_NAME = "Example Vendor";
        private const string VENDOR_EMAIL = "support@vendor.example";

        public ClinikoClient(ILogger<ClinikoClient> logger, IHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.httpClientFactory = httpClientFactory;
        }

        private string StripLeadingSlash(string src)
        {
            return src.TrimStart('/');
        }

        private string StripTrailingSlash(string src)
        {
            return src.TrimEnd('/');
        }

        /// <summary>
        /// Trims every leading and trailing slash, so "/v1/" and "v1//" both become "v1"; the two
        /// helpers above trim one side only.
        /// </summary>
        private string StripEndSlashes(string src)
        {
            return src.Trim('/');
        }

        /// <summary>
        /// Creates the url for an API request, including any specified filters or query string params.
        /// </summary>
        /// <param name="uriPath">The URI path fragment to retrieve.</param>
        /// <param name="filters">A list of filters to apply to the query (if applicable). These will be appended to the query string.</param>
        /// <param name="sort">A list of fields to sort by (if applicable). These will be appended to the query string.</param>
        /// <param name="page">The (optional) page number to retrieve. If not specified, the first page is returned.</param>
        /// <param name="pageSize">The (optional) page size - the number of items that should be returned per page.</param>
        private string BuildUri(string uriPath, IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            // Only null or empty is rejected here; a path of just slashes passes and ends up empty
            // after trimming.
            if (string.IsNullOrEmpty(uriPath))
                throw new ArgumentNullException("URI Path must be specified.");

            List<string> queryStringParams = new List<string>();
            if (filters is not null && filters.Any())
            {
                // Each filter becomes its own repeated q[] parameter and is inserted verbatim
                // without URL escaping, e.g. "patient_id:=7" gives q[]=patient_id:=7.
                queryStringParams.AddRange(filters.Select(q => $"q[]={q}"));
            }

            // Sort fields are joined by commas into one parameter: ["last_name","first_name"]
            // gives sort=last_name,first_name.
            if (sort is not null && sort.Any())
                queryStringParams.Add($"sort={string.Join(',', sort)}");

            // A zero or negative page or page size is left out, so the server's defaults apply.
            if (page > 0)
                queryStringParams.Add($"page={page}");

            if (pageSize > 0)
                queryStringParams.Add($"per_page={pageSize}");

            string queryString = string.Empty;
            if (queryStringParams.Any())
                queryString = string.Join('&', queryStringParams);

            // Example: "/patients" with filter "first_name:=Ann", page 2 and pageSize 50 returns
            // "patients?q[]=first_name:=Ann&page=2&per_page=50"; the result stays relative, and
            // CreateRequest later prefixes endpoint and base path.
            return StripLeadingSlash(uriPath) + (string.IsNullOrEmpty(queryString) ? string.Empty : "?" + queryString);
        }

        /// <summary>
        /// Produces the standard Base64 form of the text's UTF-8 bytes, used here for the Basic
        /// credential made of the key and a colon.
        /// </summary>
        private static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Every request gets its own client, disposed by the caller's using; with the factory the
        /// underlying handlers are pooled, while without it each call builds a fresh handler.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            if (httpClientFactory is not null)
                return httpClientFactory.CreateClient();
            return new HttpClient();
        }

        /// <summary>
        /// Creates an HTTP request.
        /// </summary>
        /// <param name="method">Specifies the HTTP method.</param>
        /// <param name="uri">Endpoint to send the request to.</param>
        /// <param name="payload">Payload to send with request</param>
        private HttpRequestMessage CreateRequest(HttpMethod method, string uri, object payload = null)
        {
            string fullUri = uri;
            // Absolute http or https URLs, such as link values from earlier responses, skip all
            // four checks and the joining below and are sent as given.
            if (!uri.StartsWith("http://") && !uri.StartsWith("https://"))
            {
                if (string.IsNullOrEmpty(APIEndpoint))
                    throw new ArgumentNullException("API Endpoint must be specified.");

                if (string.IsNullOrEmpty(APIBasePath))
                    throw new ArgumentNullException("API Base Path must be specified.");

                if (string.IsNullOrEmpty(uri))
                    throw new ArgumentNullException("URI must be specified.");

                if (string.IsNullOrEmpty(APIKey))
                    throw new ArgumentNullException("API Key must be specified.");

                // Example: endpoint "E/", base path "/v1/" and uri "/patients?page=2" become
                // "E/v1/patients?page=2", with exactly one slash between the parts.
                fullUri = StripTrailingSlash(APIEndpoint) + '/' + StripEndSlashes(APIBasePath) + '/' + StripLeadingSlash(uri);
            }

            var request = new HttpRequestMessage(method, fullUri);

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The credential is the API key as user name with an empty password, i.e. key plus a
            // colon, Base64 encoded; it is attached to absolute URLs too.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Base64Encode(APIKey + ":"));

            request.Headers.Add("User-Agent", $"{VENDOR_NAME} ({VENDOR_EMAIL})");

            // Newtonsoft's default settings keep property names exactly as declared, so a model's
            // snake_case names become the JSON keys.
            if (payload is not null)
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");

            return request;
        }

        #region Core Request Methods w/ Pagination

        /// <summary>
        /// Fetches the self URL of a link object and deserializes it as T with no model constraint,
        /// so results such as conflict checks or attendee lists can be read. A 404 becomes
        /// EntityNotFoundException, and any other failure becomes an Exception carrying the URL,
        /// reason and body.
        /// </summary>
        public async Task<T> FollowLink<T>(LinkTo linkTo)
        {
            //create the request
            var request = CreateRequest(HttpMethod.Get, linkTo.links.self);
            using var client = GetHttpClient();

            using HttpResponseMessage response = await client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new EntityNotFoundException();

                string errorContent = string.Empty;

                // Reading the error body is best-effort: if it fails, the exception is still
                // thrown with an empty body text; the other request methods follow the same
                // pattern.
                try
                {
                    errorContent = await response.Content.ReadAsStringAsync();
                }
                catch (Exception) { }

                throw new Exception($"Unable to retrieve entity at: {request.RequestUri.AbsoluteUri} [{response.ReasonPhrase}]. {errorContent}");
            }

            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Gets an entity with the specified ID from the API.
        /// </summary>
        /// <typeparam name="T">Class deriving from ClinikoEntity</typeparam>
        /// <param name="uriPath">URI (after base path in configuration) containing entity ID</param>
        /// <param name="id">Cliniko ID of the entity</param>
        /// <exception cref="EntityNotFoundException">Thrown if the entity could not be found.</exception>
        /// <exception cref="Exception">Throws the raw error message if another error occurs.</exception>
        private async Task<T> GetEntity<T>(string uriPath, long id) where T : ClinikoEntity
        {
            // Builds "<path>/<id>" with no query, e.g. "patients/" and 42 give "patients/42", then
            // defers to the URL overload.
            string uri = BuildUri($"{StripEndSlashes(uriPath)}/{id}");
            return await GetEntity<T>(uri);
        }

        /// <summary>
        /// Accepts any model, not only entities, so presigned-post details can be fetched too; 404
        /// is tested before the general success check so that it maps to EntityNotFoundException.
        /// </summary>
        private async Task<T> GetEntity<T>(string url) where T : IClinikoModel
        {
            var request = CreateRequest(HttpMethod.Get, url);
            using var client = GetHttpClient();

            using HttpResponseMessage response = await client.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                throw new EntityNotFoundException();

            if (!response.IsSuccessStatusCode)
            {
                string errorContent = string.Empty;

                try
                {
                    errorContent = await response.Content.ReadAsStringAsync();
                }
                catch (Exception) { }

                throw new Exception($"Unable to retrieve entity at: {request.RequestUri.AbsoluteUri} [{response.ReasonPhrase}]. {errorContent}");
            }

            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private async Task DeleteEntity(string url)
        {
            var request = CreateRequest(HttpMethod.Delete, url);
            using HttpClient client = GetHttpClient();

            using HttpResponseMessage response = await client.SendAsync(request);
            // Only 204 No Content counts as success; any other status, including 200 OK, throws
            // with the URL, reason and body.
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                string errorContent = string.Empty;

                try
                {
                    errorContent = await response.Content.ReadAsStringAsync();
                }
                catch (Exception) { }

                throw new Exception($"Unable to delete entity at: {request.RequestUri.AbsoluteUri} [{response.ReasonPhrase}]. {errorContent}");
            }
        }

        /// <summary>
        /// Returns a single page, with filters, sort and paging carried in the query string built
        /// by BuildUri.
        /// </summary>
        private Task<T> ListEntities<T>(string uriPath, IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0) where T : ItemList
        {
            string uri = BuildUri(StripEndSlashes(uriPath), filters, sort, page, pageSize);
            return ListEntitiesUrl<T>(uri);
        }

        /// <summary>
        /// Requests the list's next link; when that link is null or empty the result is null, which
        /// ends paging loops such as those in ListBusinessAppointments.
        /// </summary>
        public Task<T> ListNext<T>(T itemList) where T : ItemList
        {
            return ListEntitiesUrl<T>(itemList.links.next);
        }

        /// <summary>
        /// Mirrors ListNext using the previous link, returning null when there is none.
        /// </summary>
        public Task<T> ListPrevious<T>(T itemList) where T : ItemList
        {
            return ListEntitiesUrl<T>(itemList.links.previous);
        }

        private async Task<T> ListEntitiesUrl<T>(string url) where T : ItemList
        {
            // A null or empty URL returns default (null) without sending anything; the ListNext
            // and ListPrevious callers rely on this as the end-of-pages marker.
            if (!string.IsNullOrEmpty(url))
            {
                using HttpClient client = GetHttpClient();
                var request = CreateRequest(HttpMethod.Get, url);

                using HttpResponseMessage response = await client.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    string errorContent = string.Empty;

                    try
                    {
                        errorContent = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception) { }

                    throw new Exception($"Unable to retrieve list of entities: {request.RequestUri.AbsoluteUri} [{response.ReasonPhrase}]. {errorContent}");
                }

                var content = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<T>(content);
            }
            return default;
        }
        #endregion

        #region Patients

        /// <summary>
        /// List patients from the API. Optionally specify filters that will be appended to the request query string.
        /// </summary>
        /// <param name="filters">An optional list of filters that will be appended to the request query string.</param>
        public async Task<PatientList> ListPatients(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<PatientList>(SchemaNames.PATIENTS, filters, sort, page, pageSize);
        }

        /// <summary>
        /// Get the patient identified by the specified key in the API.
        /// </summary>
        /// <param name="id">Patient ID</param>
        /// <exception cref="EntityNotFoundException">Thrown if the patient could not be found.</exception>
        /// <returns>Patient</returns>
        public async Task<Patient> GetPatient(long id)
        {
            return await GetEntity<Patient>(SchemaNames.PATIENTS, id);
        }

        /// <summary>
        /// Filters on old_reference_id and demands exactly one match: two or more throw a plain
        /// Exception, and none throws EntityNotFoundException. Only the first page is fetched,
        /// which suffices because any count above one already fails.
        /// </summary>
        public async Task<Patient> GetPatientByOldReferenceId(string id)
        {
            var patients = await ListEntities<PatientList>(SchemaNames.PATIENTS, new[] { "old_reference_id:=" + id });
            if (patients.patients.Count > 1)
                throw new Exception("Multiple patients matching Reference Number [" + id + "].");
            else if (patients.patients.Count == 0)
                throw new EntityNotFoundException("Patient could not be found with Reference Number [" + id + "].");
            return patients.patients.First();
        }

        /// <summary>
        /// Returns the first page of patients matching the exact first name, last name and birth
        /// date, formatted as year-month-day with hyphens. Finding no match is not treated as an
        /// error here.
        /// </summary>
        public async Task<PatientList> FindPatientByNameBirthDate(string lastname, string firstname, DateTime birthDate)
        {
            return await ListEntities<PatientList>(SchemaNames.PATIENTS, new[] { 
                $"first_name:=" + firstname,
                $"last_name:=" + lastname,
                $"date_of_birth:=" + birthDate.ToString("yyyy-MM-dd")
            });
        }

        #endregion

        #region Patient Attachments

        /// <summary>
        /// Request body for registering an attachment; the lowercase property names go out
        /// unchanged as JSON keys.
        /// </summary>
        private class CreatePatientAttachmentModel
        {
            public long patient_id { get; set; }
            public string upload_url { get; set; }
            public string description { get; set; }
        }

        public async Task<AttachmentPresignedPost> GetAttachmentPresignedPost(long patientId)
        {
            // The query string is written into the path itself; BuildUri receives no other
            // parameters, so no second '?' is added.
            string uri = BuildUri($"{SchemaNames.PATIENTS}/{patientId}/attachment_presigned_post?signature_version=4");
            return await GetEntity<AttachmentPresignedPost>(uri);
        }

        /// <summary>
        /// Runs in two steps: it posts the stream to the presigned upload URL as a multipart form,
        /// then registers the stored object with CreatePatientAttachment. Disposing the form when
        /// the method ends also disposes its StreamContent parts and, with them, the caller's
        /// stream.
        /// </summary>
        public async Task<PatientAttachment> UploadPatientAttachment(long patientId, string filename, Stream attachment, string description = null)
        {
            logger.LogDebug($"Attaching file [{filename}] to patient [{patientId}] in Cliniko.");

            var presignedPost = await GetAttachmentPresignedPost(patientId);
            using HttpClient client = GetHttpClient();

            using MultipartFormDataContent uploadContent = new MultipartFormDataContent();

            // Each signed field from the presigned post becomes its own form part, with the part
            // name wrapped in double quotes.
            foreach (string key in presignedPost.fields.Keys)
            {
                uploadContent.Add(new StringContent(presignedPost.fields[key]), "\"" + key + "\"");
            }

            // The file part goes in after all signed fields, since presigned POST forms expect the
            // file last; its name and filename are quoted as well.
            uploadContent.Add(new StreamContent(attachment), "\"file\"", "\"" + filename + "\"");

            var response = await client.PostAsync(presignedPost.url, uploadContent);

            // The expected status comes from the signed success_action_status field, so a missing
            // or non-integer value throws here before the response is examined.
            int expectedResponseCode = int.Parse(presignedPost.fields["success_action_status"]);

            if ((int)response.StatusCode == expectedResponseCode)
            {
                // On the expected status the body is parsed as XML, and the root's Key child names
                // the stored object; e.g. url "U" and key "a/b.pdf" produce upload URL
                // "U/a/b.pdf".
                var xml = System.Xml.Linq.XDocument.Parse(await response.Content.ReadAsStringAsync());
                var key = xml.Root.Elements().Where(e => e.Name == "Key").FirstOrDefault();
                if (key is not null)
                {
                    return await CreatePatientAttachment(patientId, presignedPost.url + '/' + key.Value, description);
                }

                throw new Exception($"Upload location missing from response from Amazon S3.");
            }

            // Any other status throws without reading the response body.
            throw new Exception($"Failed to upload patient attachment. {response.StatusCode} {response.ReasonPhrase}");
        }

        private async Task<PatientAttachment> CreatePatientAttachment(long patientId, string uploadUrl, string description = null)
        {
            using HttpClient client = GetHttpClient();

            var model = new CreatePatientAttachmentModel()
            {
                patient_id = patientId,
                upload_url = uploadUrl,
                description = description
            };

            string uri = BuildUri(SchemaNames.PATIENT_ATTACHMENTS);
            var request = CreateRequest(HttpMethod.Post, uri, model);

            using HttpResponseMessage response = await client.SendAsync(request);

            // Only 201 Created counts as success, and the response body is not included in the
            // error.
            if (response.StatusCode != System.Net.HttpStatusCode.Created)
                throw new Exception($"Unable to create patient attachment at: {request.RequestUri.AbsoluteUri}. {response.StatusCode} {response.ReasonPhrase}");

            return JsonConvert.DeserializeObject<PatientAttachment>(await response.Content.ReadAsStringAsync());
        }

        public async Task<PatientAttachment> GetPatientAttachment(long id)
        {
            return await GetEntity<PatientAttachment>(SchemaNames.PATIENT_ATTACHMENTS, id);
        }

        public async Task DeletePatientAttachment(long attachmentId)
        {
            string uri = BuildUri($"{SchemaNames.PATIENT_ATTACHMENTS}/{attachmentId}");
            await DeleteEntity(uri);
        }

        /// <summary>
        /// Returns only the first page of the patient's attachments; use ListNext for the rest.
        /// </summary>
        public async Task<PatientAttachmentList> ListPatientAttachmentsForPatient(long patientId)
        {
            return await ListEntities<PatientAttachmentList>(SchemaNames.PATIENT_ATTACHMENTS, new[] { $"patient_id:={patientId}" });
        }

        #endregion

        #region Business

        public async Task<Business> GetBusiness(long id)
        {
            return await GetEntity<Business>(SchemaNames.BUSINESSES, id);
        }

        #endregion

        #region Businesses

        public async Task<BusinessList> ListBusinesses(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<BusinessList>(SchemaNames.BUSINESSES, filters, sort, page, pageSize);
        }

        /// <summary>
        /// Merges group and individual appointments for one business by reading every page of each
        /// kind, then sorts by start time and pages the merged result in memory. The request count
        /// grows with the full appointment count, whatever page is asked for.
        /// </summary>
        public async Task<AppointmentList> ListBusinessAppointments(long businessId, IEnumerable<string> filters = null, int page = 0, int pageSize = 0)
        {
            AppointmentList businessAppointments = new AppointmentList();
            List<IAppointment> appointments = new List<IAppointment>();

            // Copying the filters into a set drops duplicates and leaves the caller's sequence
            // untouched before the business filter is added.
            var filtersHashset = filters?.ToHashSet() ?? new HashSet<string>();
            filtersHashset.Add($"business_id:={businessId}");

            var groupAppointments = await ListGroupAppointments(filtersHashset);
            // Adds the total_entries reported on each kind's first response, independent of the
            // page requested.
            businessAppointments.total_entries += groupAppointments.total_entries;
            // Ends when ListNext returns null for a missing next link.
            while (groupAppointments is not null)
            {
                appointments.AddRange(groupAppointments.group_appointments);
                groupAppointments = await ListNext(groupAppointments);
            }

            var individualAppointments = await ListIndividualAppointments(filtersHashset);
            businessAppointments.total_entries += individualAppointments.total_entries;
            while (individualAppointments is not null)
            {
                appointments.AddRange(individualAppointments.individual_appointments);
                individualAppointments = await ListNext(individualAppointments);
            }

            // OrderBy is stable, so appointments with equal start times keep
            // group-before-individual order.
            var allAppointments = appointments.OrderBy(a => a.starts_at).AsEnumerable();
            if (pageSize > 0)
                allAppointments = allAppointments.Skip((page - 1) * pageSize).Take(pageSize);
            businessAppointments.appointments = allAppointments.ToList();
            return businessAppointments;
        }

        #endregion

        #region AppointmentTypes

        public async Task<AppointmentTypeList> ListAppointmentTypes(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<AppointmentTypeList>(SchemaNames.APPOINTMENT_TYPES, filters, sort, page, pageSize);
        }

        #endregion

        #region GroupAppointments
        public async Task<GroupAppointmentList> ListGroupAppointments(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<GroupAppointmentList>(SchemaNames.GROUP_APPOINTMENTS, filters, sort, page, pageSize);
        }
        #endregion GroupAppointments

        #region IndividualAppointments
        public async Task<IndividualAppointmentList> ListIndividualAppointments(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<IndividualAppointmentList>(SchemaNames.INDIVIDUAL_APPOINTMENTS, filters, sort, page, pageSize);
        }
        #endregion IndividualAppointments

        #region Bookings
        public async Task<BookingList> ListBookings(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<BookingList>(SchemaNames.BOOKINGS, filters, sort, page, pageSize);
        }
        #endregion Bookings

        /// <summary>
        /// Follows the appointment's conflicts link and returns its exist flag; a 404 there
        /// surfaces as EntityNotFoundException.
        /// </summary>
        public async Task<bool> GetAppointmentHasConflicts(IAppointment appointment)
        {
            var conflicts = await FollowLink<ConflictsResult>(appointment.conflicts);
            return conflicts.conflicts.exist;
        }
        #region Attendees

        /// <summary>
        /// List attendees from the API. Optionally specify filters that will be appended to the request query string.
        /// </summary>
        /// <param name="filters">An optional list of filters that will be appended to the request query string.</param>
        public async Task<AttendeeList> ListAttendees(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<AttendeeList>(SchemaNames.ATTENDEES, filters, sort, page, pageSize);
        }

        /// <summary>
        /// Gets attendeees from the link to in a given appointment.
        /// </summary>
        /// <param name="appointment"></param>
        /// <returns>Attendee List</returns>
        /// <exception cref="EntityNotFoundException">Thrown if the attendees could not be found.</exception>
        public async Task<AttendeeList> ListAttendees(IAppointment appointment)
        {
            // Reads whatever the attendees link points to in one request; further pages need
            // ListNext.
            return await FollowLink<AttendeeList>(appointment.attendees);
        }
        #endregion

        #region Practitioners

        /// <summary>
        /// List practitioners from the API. Optionally specify filters that will be appended to the request query string.
        /// </summary>
        /// <param name="filters">An optional list of filters that will be appended to the request query string.</param>
        public async Task<PractitionerList> ListPractitioners(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<PractitionerList>(SchemaNames.PRACTITIONERS, filters, sort, page, pageSize);
        }

        public async Task<Practitioner> GetPractitioner(long id)
        {
            return await GetEntity<Practitioner>(SchemaNames.PRACTITIONERS, id);
        }

        public async Task<PractitionerReferenceNumberList> ListPractitionerReferenceNumbers(long practitionerId)
        {
            string uri = BuildUri($"{SchemaNames.PRACTITIONERS}/{practitionerId}/practitioner_reference_numbers");
            // ListEntities passes this path through BuildUri again; with no filters or paging that
            // second pass changes nothing beyond trimming slashes.
            return await ListEntities<PractitionerReferenceNumberList>(uri);
        }
        #endregion

        #region Medical Alerts

        public async Task<MedicalAlertList> ListMedicalAlerts(Patient patient)
        {
            // Uses the link carried by an already loaded patient, so no id or path is needed; the
            // id overload below builds the nested path itself.
            return await FollowLink<MedicalAlertList>(patient.medical_alerts);
        }

        public async Task<MedicalAlertList> ListMedicalAlerts(long patientId)
        {
            string uri = BuildUri($"{SchemaNames.PATIENTS}/{patientId}/medical_alerts");
            return await ListEntities<MedicalAlertList>(uri);
        }

        #endregion

        #region Contacts

        public async Task<ContactList> ListContacts(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<ContactList>(SchemaNames.CONTACTS, filters, sort, page, pageSize);
        }

        public async Task<Contact> GetContact(long id)
        {
            return await GetEntity<Contact>(SchemaNames.CONTACTS, id);
        }
        #endregion

        #region Invoices

        public async Task<InvoiceList> ListInvoices(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<InvoiceList>(SchemaNames.INVOICES, filters, sort, page, pageSize);
        }

        #endregion

        #region InvoiceItems

        public async Task<InvoiceItemList> ListInvoiceItems(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<InvoiceItemList>(SchemaNames.INVOICE_ITEMS, filters, sort, page, pageSize);
        }

        #endregion

        #region BillableItems

        public async Task<BillableItemList> ListBillableItems(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<BillableItemList>(SchemaNames.BILLABLE_ITEMS, filters, sort, page, pageSize);
        }

        #endregion

        #region Taxes

        public async Task<TaxList> ListTaxes(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<TaxList>(SchemaNames.TAXES, filters, sort, page, pageSize);
        }

        #endregion

        #region Products

        public async Task<ProductList> ListProducts(IEnumerable<string> filters = null, IEnumerable<string> sort = null, int page = 0, int pageSize = 0)
        {
            return await ListEntities<ProductList>(SchemaNames.PRODUCTS, filters, sort, page, pageSize);
        }

        #endregion
    }
}
