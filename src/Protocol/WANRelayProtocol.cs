/*
 * Defines the JSON shapes exchanged over the relay: a wrapper holding an encoded string, an inner
 * request and inner response with Base64 bodies, a clock-skew error carrying server time, a folder
 * listing, and a wake request. Request and response share a reqId field for pairing. The request
 * adds two computed members, excluded from JSON, that decode its body and join its path with its
 * query.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HiddenPadWin.Protocol
{
    /// <summary>
    /// Envelope for WAN relay frames
    /// </summary>
    public sealed record WANEnvelopeBody(
        [property: JsonPropertyName("data")] string Data);

    /// <summary>
    /// WAN relay inner request (wrapped in envelope)
    /// </summary>
    public sealed record WANInnerRequest(
        [property: JsonPropertyName("reqId")] string ReqId,
        [property: JsonPropertyName("ts")] long Ts,
        [property: JsonPropertyName("method")] string Method,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("query")] string Query = "",
        [property: JsonPropertyName("headers")] Dictionary<string, string>? Headers = null,
        [property: JsonPropertyName("bodyBase64")] string? BodyBase64 = null)
    {
        /// <summary>
        /// Decoded body bytes (null if no body or not valid Base64)
        /// </summary>
        [JsonIgnore]
        public byte[]? Body
        {
            // Decodes again on every read, so each access returns a fresh array and nothing is
            // cached.
            get
            {
                // A null body and an empty string both yield null, so an empty body cannot be told
                // apart from a missing one.
                if (string.IsNullOrEmpty(BodyBase64))
                    return null;

                try
                {
                    // For example "AAE=" decodes to the two bytes 0x00 and 0x01.
                    return Convert.FromBase64String(BodyBase64);
                }
                catch (FormatException)
                {
                    // Malformed input such as "abc", whose length is not a multiple of four,
                    // throws FormatException and becomes null here instead of failing the caller.
                    return null;
                }
            }
        }

        /// <summary>
        /// Compute path + query string
        /// </summary>
        [JsonIgnore]
        public string PathAndQuery =>
            string.IsNullOrEmpty(Query) ? Path : $"{Path}?{Query}";
    }

    /// <summary>
    /// Error response for clock skew violation
    /// </summary>
    public sealed record ClockSkewErrorResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("serverTime")] long ServerTime,
        [property: JsonPropertyName("serverProof")] string? ServerProof = null);

    /// <summary>
    /// Response from WAN proxy service (base64-encoded body)
    /// </summary>
    public sealed record WANInnerResponse(
        [property: JsonPropertyName("reqId")] string ReqId,
        [property: JsonPropertyName("status")] int Status = 200,
        [property: JsonPropertyName("contentType")] string ContentType = "application/json",
        [property: JsonPropertyName("bodyBase64")] string? BodyBase64 = null,
        [property: JsonPropertyName("error")] string? Error = null,
        [property: JsonPropertyName("serverTime")] long? ServerTime = null)
    {
        /// <summary>
        /// The Never condition keeps headers in the output even when serializer options would skip
        /// default values. With the empty initializer, a reply with no headers still writes
        /// "headers":{}.
        /// </summary>
        [JsonPropertyName("headers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Dictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Mac folders listing response
    /// </summary>
    public sealed record MacFoldersListResponse(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("folders")] List<MacFolderEntry> Folders,
        [property: JsonPropertyName("error")] string? Error = null);

    /// <summary>
    /// WOL (Wake-on-LAN) request
    /// </summary>
    public sealed record WOLRequest(
        [property: JsonPropertyName("macAddress")] string MacAddress,
        [property: JsonPropertyName("broadcastIP")] string? BroadcastIP = null);
}
