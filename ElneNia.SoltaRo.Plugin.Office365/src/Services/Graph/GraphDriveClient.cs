/*
 * Reads, lists, uploads, creates, renames, deletes and shares files and folders in SharePoint and
 * OneDrive drives through Microsoft Graph. Path-based operations first turn an absolute URL into a
 * Graph share token with GetSharingLink. GetFolder then resolves that token to a DriveItem, and
 * the item's parent drive id and own id address the follow-up call. Listing methods that get no
 * drive id fall back to the first document library found by GetDriveCollections, which pages
 * through site search over raw HTTP. Uploads go through CreateFolderAndFile, which ensures the
 * target folder exists before CreateFile streams the content in slices over an upload session.
 * CreateAndShareFiles builds on that to upload into the signed-in user's drive and grant access to
 * recipients.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Me.Drive;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Sites.Item.Drive;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;
using ElneNia.SoltaRo.Plugin.Office365.Services.Graph.Model;
using System.Net.Http.Headers;
using System.Text;
using Stream = System.IO.Stream;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Drives.Item.Items.Item;
using Microsoft.Graph.Drives.Item.Root;
using Microsoft.Graph.Drives.Item.Items.Item.Children;
using Microsoft.Graph.Shares.Item.DriveItem;
using Microsoft.Graph.Drives.Item.Items.Item.Invite;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph
{
	/// <summary>
	/// Graph calls go through the inherited Client. Most failures reach callers as a plain
	/// Exception whose message carries the Graph error code and text, so callers cannot catch
	/// ODataError from these methods.
	/// </summary>
	public class GraphDriveClient : GraphClient
	{
		/// <summary>
		/// Kept so GetDriveCollections can request a "graph" access token for its direct HTTP
		/// calls, in addition to being passed to the base class.
		/// </summary>
		private readonly IOffice365ServiceFactory _office365ServiceFactory;
		private readonly ILogger _logger;
		public GraphDriveClient(IOffice365ServiceFactory office365ServiceFactory, ILogger logger) : base(office365ServiceFactory)
		{
			_office365ServiceFactory = office365ServiceFactory;
			_logger = logger;
		}

		/// <summary>
		/// Resolves the folder URL to a DriveItem, then reads the content stream of fileName
		/// relative to that folder by path. The caller owns the returned stream.
		/// </summary>
		private async Task<Stream> GetFileByPath(string absolutePath, string fileName)
		{
			try
			{
				var sharingLink = GetSharingLink(absolutePath);

				var folderItem = await GetFolder(absolutePath, sharingLink);

				return await Client.Drives[folderItem.ParentReference.DriveId]
.Items[folderItem.Id].ItemWithPath(fileName).Content.GetAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to get SharePoint File: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				// An ODataError raised inside GetFolder arrives here already converted to
				// Exception, so it lands in this handler and gains a second message prefix.
				throw new Exception($"SharePoint Graph Api: Error: {ex}");
			}
		}

		/// <summary>
		/// Deletes the item that absolutePath itself resolves to, not a child of it.
		/// </summary>
		private async Task DeleteFolderByPath(string absolutePath)
		{
			try
			{
				var sharingLink = GetSharingLink(absolutePath);

				var folderItem = await GetFolder(absolutePath, sharingLink);

				await Client.Drives[folderItem.ParentReference.DriveId]
.Items[folderItem.Id].DeleteAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to delete SharePoint Folder: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph Api: Error: {ex}");
			}
		}

		/// <summary>
		/// Deletes the child named fileName, addressed by path relative to the resolved folder.
		/// </summary>
		private async Task DeleteFileByPath(string absolutePath, string fileName)
		{
			try
			{
				var sharingLink = GetSharingLink(absolutePath);

				var folderItem = await GetFolder(absolutePath, sharingLink);

				await Client.Drives[folderItem.ParentReference.DriveId]
.Items[folderItem.Id].ItemWithPath(fileName).DeleteAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to delete SharePoint File: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph Api: Error: {ex}");
			}
		}

		/// <summary>
		/// Builds a Graph share id: "u!" plus the unpadded URL-safe Base64 of the UTF-8 path. For
		/// example, "ab" encodes to "YWI=", the padding is trimmed, and the result is "u!YWI". A
		/// null path is encoded as an empty string.
		/// </summary>
		private static string GetSharingLink(string absolutePath)
		{
			string base64Value = Convert.ToBase64String(Encoding.UTF8.GetBytes(absolutePath ?? ""));
			return "u!" + base64Value.TrimEnd('=').Replace('/', '_').Replace('+', '-');
		}

		/// <summary>
		/// Returns true when Graph returns an item at folder/fileName. Graph errors are rethrown
		/// rather than turned into false, unlike in FolderExists.
		/// </summary>
		private async Task<bool> FileExists(string absolutePath, string fileName)
		{
			try
			{
				var sharingLink = GetSharingLink(absolutePath);

				var folderItem = await GetFolder(absolutePath, sharingLink);

				// The exception thrown here is caught by the general handler below, so callers see
				// its text after the "Unable to retrieve file" prefix.
				if (folderItem.ParentReference == null)
				{
					throw new Exception($"Unable to check for existing file.");
				}

				var file = await Client.Drives[folderItem.ParentReference.DriveId]
						.Items[folderItem.Id].ItemWithPath(fileName).GetAsync();

				return file != null;
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve file: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve file: {Environment.NewLine} {ex.Message}");
			}
		}

		/// <summary>
		/// Any failure, whether in resolving the share token, in the item lookup or on the network,
		/// yields false. CreateFolderAndFile then treats the folder as missing and tries to create
		/// it.
		/// </summary>
		private async Task<bool> FolderExists(string absolutePath)
		{
			var sharingLink = GetSharingLink(absolutePath);

			try
			{
				var folderItem = await GetFolder(absolutePath, sharingLink);

				var folder = await Client.Drives[folderItem.ParentReference?.DriveId]
				.Items[folderItem.Id].GetAsync();

				return folder != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Picks the first drive whose DriveType is "documentLibrary", in the order
		/// GetDriveCollections returns them. It returns null when there is none, and GetFiles and
		/// GetFolders read its Id directly.
		/// </summary>
		private async Task<Drive> GetDrive()
		{
			try
			{
				var driveCollections = await GetDriveCollections();

				if (driveCollections == null)
					return null;

				return driveCollections.FirstOrDefault(x => x.DriveType == "documentLibrary");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve drive: {Environment.NewLine} {ex.Message}");
			}

		}

		/// <summary>
		/// Collects the default drive of every searchable site and renames each drive after its
		/// site. An error on an individual site is swallowed, but a failed page request or token
		/// request fails the whole call.
		/// </summary>
		public async Task<List<Drive>> GetDriveCollections()
		{
			List<Drive> drives = null;

			try
			{
				// A new HttpClient is built per call, with the bearer token and a JSON Accept
				// header. The site search response is deserialized into the local
				// SiteCollectionResponse model so its next-page link can be followed.
				HttpClient httpClient = new HttpClient();
				var token = await _office365ServiceFactory.GetToken("graph");
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessTokenNew);
				httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

				var response = await httpClient.GetAsync(GraphBaseUrl + "/sites?search=*");
				response.EnsureSuccessStatusCode();
				var json = await response.Content.ReadAsStringAsync();
				var sites = JsonConvert.DeserializeObject<SiteCollectionResponse>(json);

				List<Site> filteredSiteList = sites.Value.Where(x => (x.SiteCollection) != null).ToList();
				// Each page's next link replaces the stored one, so the loop ends on the first
				// page that has no next link.
				while (sites.OdataNextLink != null)
				{
					response = await httpClient.GetAsync(sites.OdataNextLink);
					response.EnsureSuccessStatusCode();
					json = await response.Content.ReadAsStringAsync();
					var nextPage = JsonConvert.DeserializeObject<SiteCollectionResponse>(json);
					filteredSiteList.AddRange(nextPage.Value);
					sites.OdataNextLink = nextPage.OdataNextLink;
				}

				// Keeps only sites that have a display name and a WebUrl, and drops any site whose
				// WebUrl contains "contentTypeHub".
				filteredSiteList = filteredSiteList.Where(x => !string.IsNullOrEmpty(x.DisplayName) && x.WebUrl!= null && !x.WebUrl.Contains("contentTypeHub")).ToList();

				// Drive requests for all sites run at once. Task.WhenAll keeps the site order, and
				// a site whose drive request throws contributes null, which is then filtered out.
				drives = (await Task.WhenAll(filteredSiteList.Select(async x =>
				{
					try
					{
						var drive = await Client.Sites[x.Id].Drive.GetAsync();
						// Overwriting Name makes each drive show its site's display name to
						// callers.
						drive.Name = x.DisplayName;
						return drive;
					}
					catch
					{
						return null;
					}
				}))).Where(x => x != null).ToList();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve drive collection: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve drive collection: {Environment.NewLine} {ex.Message}");
			}
			return drives;
		}

		/// <summary>
		/// Returns the item, or null if Graph returns no body. Errors are rethrown as Exception.
		/// </summary>
		public async Task<DriveItem> GetDriveItem(string driveId, string itemId)
		{
			try
			{
				var driveItem = await Client.Drives[driveId].Items[itemId].GetAsync();

				if (driveItem != null)
					return driveItem;

			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve drive file: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve drive file: {Environment.NewLine} {ex.Message}");
			}
			return null;
		}

		/// <summary>
		/// Lists the files directly under a folder: the drive root when folderId is null, and the
		/// default document library when driveId is null. Only the first collection Graph returns
		/// from the Children call is read.
		/// </summary>
		public async Task<List<DriveItem>> GetFiles(string driveId = null, string folderId = null)
		{
			try
			{
				if (driveId == null)
				{
					var drive = await GetDrive();
					driveId = drive.Id;
				}
				if (folderId == null)
				{
					var folder = await Client.Drives[driveId].Root.GetAsync();
					var itemCollection = await Client.Drives[driveId].Items[folder.Id].Children.GetAsync();
					// On the root path, items are kept only if they carry a File facet and then
					// only if they have no Folder facet.
					var items = itemCollection.Value.Where(x => x.File != null).ToList();
					if (items != null)
					{
						// Each file is tagged with "driveid" in AdditionalData so callers can
						// address it later. Dictionary.Add throws if the key is already present,
						// which surfaces as the wrapped "file list" error.
						var files = items.Where(x => x.Folder == null).ToList();

						//Set all files to have "driveid" in AdditionalData
						files.ForEach(x => x.AdditionalData.Add("driveid", driveId));

						return files;
					}
				}
				else
				{
					var itemCollection = await Client.Drives[driveId].Items[folderId].Children.GetAsync();

					if (itemCollection != null)
					{
						var files = itemCollection.Value.Where(x => x.Folder == null).ToList();

						//Set all files to have "driveid" in AdditionalData
						files.ForEach(x => x.AdditionalData.Add("driveid", driveId));

						return files;
					}
				}
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve file list: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve file list: {Environment.NewLine} {ex.Message}");
			}
			return new List<DriveItem>();
		}
		
		/// <summary>
		/// Lists the child folders of a parent folder, using the same drive defaulting as GetFiles.
		/// </summary>
		public async Task<List<DriveItem>> GetFolders(string driveId = null, string parentFolderId = null)
		{
			try
			{
				if (driveId == null)
				{
					var drive = await GetDrive();
					driveId = drive.Id;
				}
				// A parentFolderId equal to the drive id is treated as a request for the drive
				// root.
				if (parentFolderId == null || driveId == parentFolderId)
				{
					var folder = await Client.Drives[driveId].Root.GetAsync();
					var itemCollection = await Client.Drives[driveId].Items[folder.Id].Children.GetAsync();
					return itemCollection.Value.Where(x => x.Folder != null).ToList();
				}
				else
				{
					var itemCollection = await Client.Drives[driveId].Items[parentFolderId].Children.GetAsync();

					if (itemCollection != null)
					{
						return itemCollection.Value.Where(x => x.Folder != null).ToList();
					}
				}
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve folder list: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to retrieve folder list: {Environment.NewLine} {ex.Message}");
			}
			return new List<DriveItem>();
		}

		/// <summary>
		/// Downloads an item's content. The caller owns the returned stream, and the method returns
		/// null only if Graph yields no stream.
		/// </summary>
		public async Task<Stream> GetFile(string driveId, string itemId)
		{
			try
			{
				var file = await Client.Drives[driveId].Items[itemId].Content.GetAsync();

				if (file != null)
					return file;

			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to download file: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph -  Unable to download file: {Environment.NewLine} {ex.Message}");
			}
			return null;
		}

		/// <summary>
		/// The order matters: check the folder, create it if missing, then resolve it again. The
		/// fresh lookup supplies the drive id and folder id that CreateFile needs.
		/// </summary>
		public async Task<DriveItem> CreateFolderAndFile(SharePointUrl url, Stream content)
		{
			_logger.LogInformation("Checking if '" + url.FolderUrl + "' exists.");
			if (!await FolderExists(url.FolderUrl))
			{
				_logger.LogInformation("'" + url.FolderUrl + "' does not exist. Attempting to create.");
				await CreateMissingFolder(url);
				_logger.LogInformation("'" + url.FolderUrl + "' folder successfully created.");
			}

			// Resolved again even when the folder already existed, because CreateMissingFolder
			// returns nothing that could be reused.
			string sharingLink = GetSharingLink(url.FolderUrl);
			DriveItem folderItem = null;
			folderItem = await GetFolder(url.FolderUrl, sharingLink);

			return await CreateFile(folderItem.ParentReference.DriveId, folderItem.Id, url.FileName, content);
		}

		/// <summary>
		/// Uploads content as fileName under folderId through a resumable upload session and
		/// returns the created item. A generic failure gets one resume attempt, while a
		/// ServiceException fails at once.
		/// </summary>
		public async Task<DriveItem> CreateFile(string driveId, string folderId, string fileName, Stream content)
		{
			try
			{
				// "replace" makes the upload overwrite an existing file of the same name instead
				// of failing.
				var uploadableProperties = new DriveItemUploadableProperties
				{
					AdditionalData = new Dictionary<string, object>
					{
						["@microsoft.graph.conflictBehavior"] = "replace"
					}
				};

				var requestBody = new CreateUploadSessionPostRequestBody
				{
					Item = uploadableProperties,
				};

				//Call the CreateUploadSession
				UploadSession uploadSession = await Client.Drives[driveId].Items[folderId].ItemWithPath(fileName).CreateUploadSession.PostAsync(requestBody);

				//Max slice size must be a multiple of 320 KiB
				int maxSliceSize = 320 * 1024 * 50;

				// Reading Length needs a seekable stream; otherwise the error surfaces through the
				// outer general handler. The progress callback logs how many bytes have been sent
				// so far.
				var totalLength = content.Length;
				IProgress<long> progress = new Progress<long>(prog =>
				{
					_logger.LogInformation($"SharePoint Graph Api:Starting at {prog} bytes of {totalLength} total bytes");
				});
				// maxSliceSize is 327,680 × 50 = 16,384,000 bytes. A 40,000,000-byte file
				// therefore goes up in three slices: 16,384,000, then 16,384,000, then 7,232,000.
				var largeFileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, content, maxSliceSize, Client.RequestAdapter);
				// False on the first pass. After the first generic failure it becomes true, so the
				// next pass calls ResumeAsync, which sends only the ranges the session still
				// lacks.
				var isRetry = false;

				while (true)
				{
					try
					{
						UploadResult<DriveItem> uploadResult;
						if (isRetry)
						{
							uploadResult = await largeFileUploadTask.ResumeAsync(progress);
						}
						else
						{
							uploadResult = await largeFileUploadTask.UploadAsync(progress);
						}

						// An unsuccessful result without an exception leaves the loop through
						// break and reaches the throw after it.
						if (uploadResult.UploadSucceeded)
						{
							// If the upload is complete, get info about the DriveItem from the response
							_logger.LogInformation("SharePoint Graph Api: Upload complete, item ID: " + uploadResult.ItemResponse.Id);
							return uploadResult.ItemResponse;
						}
						else
						{
							_logger.LogInformation("SharePoint Graph Api: Upload failed for file: " + fileName);
							break;
						}
					}
					catch (ServiceException ex)
					{
						// A ServiceException is not retried: the session is deleted first, and a
						// failure to delete it is only logged.
						try
						{
							await largeFileUploadTask.DeleteSessionAsync();
						}
						catch
						{
							_logger.LogError(ex, "SharePoint Graph Api: Failed to delete upload session");
						}

						string code;
						string message;
						try
						{
							// Extracts error.message and error.innerError.code from the raw body.
							// If the body lacks either field, the raw body alone goes into the
							// thrown message.
							dynamic error = JsonConvert.DeserializeObject<dynamic>(ex.RawResponseBody);
							message = error.error.message.ToString();
							code = error.error.innerError.code.ToString();
						}
						catch
						{
							throw new Exception($"SharePoint Graph Api: {Environment.NewLine} {ex.RawResponseBody}", ex);
						}
						throw new Exception($"SharePoint Graph Api: {code} - {message} {Environment.NewLine} {ex.RawResponseBody}", ex);
					}
					catch (Exception ex)
					{
						// The first generic failure is logged and the loop retries. A second one
						// deletes the session and throws, with the first error no longer reported.
						if (isRetry)
						{
							try
							{
								await largeFileUploadTask.DeleteSessionAsync();
							}
							catch
							{
								_logger.LogError(ex, "SharePoint Graph Api: Failed to delete upload session");
							}
							throw new Exception("SharePoint Graph Api: Upload failed.", ex);
						}
						isRetry = true;
						_logger.LogError(ex, $"SharePoint Graph Api: Upload failed. Retry State: {isRetry}");
					}
				}
				// Reached only through the break above. Like every exception thrown in this try,
				// it is wrapped again by the outer general handler.
				throw new Exception("Sharepoint Graph Api: Failed to upload file and no errors thrown.");
			}
			catch (ODataError graphError)
			{
				// The loop's own handlers catch everything thrown inside it, so this handler sees
				// only ODataErrors raised before the loop, such as from creating the upload
				// session.
				if (graphError.Error.Code == "nameAlreadyExists")
				{
					throw new Exception($"SharePoint Graph -  Error uploading file, an upload sessions already exists for this file: {graphError.Error.Message}");
				}
				else
				throw new Exception($"SharePoint Graph -  Error uploading file: {graphError.Error.Message}");
			}
			catch (Exception ex)
			{
				// Uses ToString, so the message includes the inner exception chain and stack
				// traces.
				throw new Exception($"SharePoint Graph Api: Error uploading: {ex.ToString()}");
			}
		}

		/// <summary>
		/// Deletes an item by its drive id and item id.
		/// </summary>
		public async Task DeleteItem(string driveId, string itemId)
		{
			try
			{
				await Client.Drives[driveId].Items[itemId].DeleteAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to delete Item: {Environment.NewLine}  Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph Api: Error: {ex.ToString()}");
			}
		}

		/// <summary>
		/// Finds the site from SiteUrl and its default drive, then works out which URL segments the
		/// drive's WebUrl does not already cover. It creates those segments as one relative folder
		/// path under the drive root.
		/// </summary>
		private async Task CreateMissingFolder(SharePointUrl url)
		{
			var uri = new Uri(url.SiteUrl);
			Site site;
			try
			{
				_logger.LogInformation($" Attempting to get site at path '{uri.LocalPath}' and host '{uri.Host}'.");
				site = await Client.Sites[uri.Host + ":" + uri.LocalPath].GetAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to create missing folder: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				_logger.LogError("Unable to find site '" + url.SiteUrl + "'.", ex);
				throw;
			}

			Drive siteDrive = null;

			try
			{
				_logger.LogInformation(" Attempting to get '" + site.Name + "' SharePoint Drive.");
				// Errors here are handled as in the site lookup: ODataErrors are rewrapped, and
				// any other exception is logged and rethrown unchanged.
				siteDrive = await Client.Sites[site.Id].Drive.GetAsync();
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to create missing folder: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				_logger.LogError("Unable to find drive for '" + site.Name + "'.", ex);
				throw;
			}

			// A segment is dropped when its text, with any trailing slash removed, occurs anywhere
			// in the drive's WebUrl. This is a substring test, so it can also match part of a
			// longer word. If "Reports/" and "Q1/" remain, they join to "Reports/Q1/", and
			// trimming gives "Reports/Q1".
			var missingPartsOfSegment = url.Segments.Where(x => !siteDrive.WebUrl.Contains(x.TrimEnd('/'))).ToList();
			var missingPartsOfRootFolderUrl = string.Join("", missingPartsOfSegment).TrimEnd('/');


			await CreateFolder(siteDrive.Id, missingPartsOfRootFolderUrl);


		}

		/// <summary>
		/// Creates one named folder, replacing any existing item of that name because of
		/// conflictBehavior "replace".
		/// </summary>
		public async Task CreateFolder(string driveId, string parentFolderId, string newFolderName)
		{
			var driveItem = new DriveItem
			{
				Name = newFolderName,
				Folder = new Folder(),
				AdditionalData = new Dictionary<string, object>()
				{
					{"@microsoft.graph.conflictBehavior","replace"}
				}
			};

			try
			{
				// With no parent id the folder is posted to the drive's Items collection;
				// otherwise it is posted to the parent's Children.
				if (parentFolderId == null)
				{
					await Client.Drives[driveId].Items.PostAsync(driveItem);
				}
				else //if the parentFolderId is a child folder within the driveItem
				{
					await Client.Drives[driveId].Items[parentFolderId].Children.PostAsync(driveItem);
				}
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to create folder: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				_logger.LogError($"Unable to create the folder '{newFolderName}' under '{driveItem.WebUrl}'.", ex);
				throw;
			}
		}

		/// <summary>
		/// PATCHes a Folder facet to the item at newFolderPath under the drive root, so the whole
		/// relative path from CreateMissingFolder goes in one request.
		/// </summary>
		private async Task CreateFolder(string driveId, string newFolderPath)
		{
			var driveItem = new DriveItem
			{
				Folder = new Folder(),
				AdditionalData = new Dictionary<string, object>()
				{
					{"@microsoft.graph.conflictBehavior","replace"}
				}
			};

			try
			{
				await Client
					.Drives[driveId]
					.Root
					.ItemWithPath(newFolderPath)
					.PatchAsync(driveItem);
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to create folder: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				_logger.LogError($"Unable to create the folder '{newFolderPath}' under '{driveItem.WebUrl}'.", ex);
				throw;
			}
		}
		
		/// <summary>
		/// Renames an item. conflictBehavior "fail" makes Graph reject a name already in use,
		/// unlike the "replace" used when creating items.
		/// </summary>
		public async Task RenameItem(string driveId, string itemId, string newName)
		{
			var driveItem = new DriveItem
			{
				Name = newName,
				AdditionalData = new Dictionary<string, object>()
				{
					{"@microsoft.graph.conflictBehavior","fail"}
				}
			};

			try
			{
				await Client.Drives[driveId]
					.Items[itemId]
					.PatchAsync(driveItem);
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to rename item: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				_logger.LogError($"Unable to rename the item '{itemId}' to '{newName}'.", ex);
				throw;
			}
		}
   
		/// <summary>
		/// Resolves a share token to its DriveItem, whose ParentReference.DriveId and Id address
		/// all the later path-based calls.
		/// </summary>
		private async Task<DriveItem> GetFolder(string absolutePath, string encodedUrl, Stack<string> missingFolders = null)
		{
			DriveItem folder;
			try
			{
				folder = await Client.Shares[encodedUrl].DriveItem.GetAsync(requestConfiguration =>
				{
					// The "Prefer: redeemSharingLink" header asks Graph to redeem the share when
					// it resolves the item.
					requestConfiguration.Headers.Add("Prefer", new[] { "redeemSharingLink" });
				});
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to get folders: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph Api: Error: {ex}");
			}

			if (missingFolders != null && missingFolders.Count > 0)
			{
				missingFolders.Pop();
			}

			return folder;
		}

		/// <summary>
		/// For each file in order, uploads it into the signed-in user's drive and invites every
		/// recipient with read and write roles. It stops at the first failure, and files already
		/// handled stay uploaded and shared. An empty file list returns an empty list.
		/// </summary>
		internal async Task<List<DriveItem>> CreateAndShareFiles(List<ISendFile> files, List<string> recipients)
		{
			try
			{
				var driveItems = new List<DriveItem>();
				foreach (var file in files)
				{
					// The user's drive is fetched again for every file. Its WebUrl, combined with
					// the output file name, gives the target SharePointUrl.
					var userDrive = await Client.Me.Drive.GetAsync();
					var sharePointUrl = new SharePointUrl(userDrive.WebUrl, file.OutputFileName);

					//Upload the file to the user's OneDrive Documents
					var driveItem = await CreateFolderAndFile(sharePointUrl, file.SourceStream);

					// The upload counts as usable only if the returned item has a WebUrl, a Name
					// and a "@content.downloadUrl" entry in AdditionalData.
					if (driveItem?.WebUrl == null || driveItem.Name == null || driveItem.AdditionalData == null
						|| !driveItem.AdditionalData.ContainsKey("@content.downloadUrl"))
					{
						throw new Exception($"SharePoint Graph -  Unable to save file: {file.OutputFileName}");
					}

					var graphRecipients = recipients.Select(r => new DriveRecipient { Email = r }).ToList();
					// RequireSignIn forces recipients to sign in, and SendInvitation false means
					// Graph sends them no notification.
					var invitePostRequestBody = new InvitePostRequestBody
					{
						Recipients = graphRecipients,
						RequireSignIn = true,
						SendInvitation = false,
						Roles = new()
						{
							"read",
							"write"
						},
					};

					await Client.Drives[userDrive.Id].Items[driveItem.Id].Invite.PostAsync(invitePostRequestBody);

					driveItems.Add(driveItem);
				}

				//Return the drive items
				return driveItems;
			}
			catch (ODataError graphError)
			{
				throw new Exception($"SharePoint Graph -  Unable to create and share files: {Environment.NewLine} Code: {graphError.Error?.Code} {Environment.NewLine} Message: {graphError.Error?.Message}");
			}
			catch (Exception ex)
			{
				throw new Exception($"SharePoint Graph Api: Error: {ex}");
			}
		}
	}
}
