/*
 * Exchanges license activation and deactivation messages with a license server over HTTP. Each
 * request is serialized to JSON, PGP-encrypted with the embedded public key, Base64-encoded and
 * posted. Each reply is Base64-decoded, its PGP signature is checked against the same key, and the
 * recovered JSON is deserialized and tested for success. Activate and Deactivate run the whole
 * round trip, while the public Get...Request and Process...Response methods expose the two halves
 * separately, so a caller can carry the encrypted text some other way. Transport and verification
 * problems surface as AlmefenNetworkException, and a refusal reported by the server surfaces as
 * AlmefenActivationException.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DidiSoft.Pgp;
using Newtonsoft.Json;

using ElneNia.Utils.AlmeFen.Exceptions;
using AlmeFen.Client.Interfaces;
using AlmeFen.Client.Model;

namespace AlmeFen.Client.Service
{
    public class ActivationService : IActivationService
    {
        private readonly HttpMessageHandler _httpMessageHandler;
        private readonly string _publicKey;
        private readonly string _licenseServerActivateUrl;
        private readonly string _licenseServerDeactivateUrl;
        /// <summary>
        /// One PGP instance per service, shared by Encrypt and Decrypt.
        /// </summary>
        private readonly PGPLib _pgp = new PGPLib();

        /// <summary>
        /// All arguments are optional. A null handler lets HttpClient use its default handler, and
        /// a null URL falls back to the built-in endpoint, which is the same address for both
        /// activation and deactivation.
        /// </summary>
        public ActivationService(HttpMessageHandler httpMessageHandler = null, string overrideLicenseActivateUrl = null, string overrideLicenseDeactivateUrl = null)
        {
            _httpMessageHandler = httpMessageHandler;
            // The key is read from embedded resources once, at construction, and serves both to
            // encrypt outgoing requests and to verify signed replies.
            _publicKey = AlmeFenResources.ResourceManager.GetString("PublicKey");
            _licenseServerActivateUrl = overrideLicenseActivateUrl ?? "https://software.example/licensing/api/Activation/";
            _licenseServerDeactivateUrl = overrideLicenseDeactivateUrl ?? "https://software.example/licensing/api/Activation/";
        }

        public async Task<LicenseDto> Activate(ActivateRequestDto request)
        {
            var activationString = GetActivateRequest(request);
            var response = await CallAlmeFen(_licenseServerActivateUrl, activationString);
            return ProcessActivateResponse(response);
        }

        /// <summary>
        /// Builds only the Base64 text that would be posted as the request body; the server is not
        /// contacted.
        /// </summary>
        public string GetActivateRequest(ActivateRequestDto request)
        {
            var plainText = JsonConvert.SerializeObject(request);
            var encrypted = Encrypt(plainText);

            return encrypted;
        }

        /// <summary>
        /// Expects the Base64 text the server returned. Throws if the signature does not verify;
        /// otherwise wraps the reply in a LicenseDto.
        /// </summary>
        public LicenseDto ProcessActivateResponse(string responseEnc)
        {
            var responseJsonString = Decrypt(responseEnc);
            var responseDto = JsonConvert.DeserializeObject<ActivateResponseDto>(responseJsonString);

            // A reply that verifies but has Success false becomes AlmefenActivationException with
            // the server's message.
            if (!responseDto.Success)
            {
                throw new AlmefenActivationException(responseDto.ErrorMessage);
            }

            return new LicenseDto(responseDto);
        }

        /// <summary>
        /// Runs the same round trip as Activate but returns nothing; returning without an exception
        /// means the server reported success.
        /// </summary>
        public async Task Deactivate(DeactivateRequestDto request)
        {
            var activationString = GetDeactivateRequest(request);
            var response = await CallAlmeFen(_licenseServerDeactivateUrl, activationString);
            ProcessDeactivateResponse(response);
        }

        public string GetDeactivateRequest(DeactivateRequestDto request)
        {
            var plainText = JsonConvert.SerializeObject(request);
            var encrypted = Encrypt(plainText);

            return encrypted;
        }

        public void ProcessDeactivateResponse(string responseEnc)
        {
            var responseJsonString = Decrypt(responseEnc);
            var responseDto = JsonConvert.DeserializeObject<DeactivateResponseDto>(responseJsonString);

            if (!responseDto.Success)
            {
                throw new AlmefenActivationException(responseDto.ErrorMessage);
            }
        }

        /// <summary>
        /// Base64 sits on top of the PGP output, so the body is Base64 of the UTF-8 bytes of the
        /// PGP text. Decrypt peels the same two layers in reverse order.
        /// </summary>
        private string Encrypt(string input)
        {
            var cipher = _pgp.EncryptString(input, _publicKey);
            var encoded = Base64Encode(cipher);
            return encoded;
        }

        private string Decrypt(string input)
        {
            var decoded = Base64Decode(input);
            // A false result from VerifyString throws AlmefenNetworkException instead of returning
            // text that was not verified.
            var decrypted = _pgp.VerifyString(decoded, _publicKey, out var plainText);
            if (!decrypted)
            {
                throw new AlmefenNetworkException("Error decrypting server data");
            }
            return plainText;
        }

        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on text that is not valid Base64, so
        /// such a reply fails here, before any signature check.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        private async Task<string> CallAlmeFen(string url, string requestString)
        {
            // A new HttpClient is built on every call, and an injected handler is passed to it,
            // which lets a caller substitute the transport.
            var client = _httpMessageHandler == null ? new HttpClient() : new HttpClient(_httpMessageHandler);

            var response = await client.PostAsync(url, new StringContent(requestString));
            // The body is read before the status is checked so that it can be included in the
            // error message below.
            var responseText = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return responseText;
            }
            // Any non-success status throws AlmefenNetworkException with the status, reason and
            // body.
            throw new AlmefenNetworkException($"Error calling license server. {response.StatusCode} - {response.ReasonPhrase}. " + responseText);
        }
    }
}
