/*
 * Wraps a remote provider service behind one method per operation, for a desktop client. Each
 * public method builds a request object, serializes it with ContractSerialization, sends it
 * through SafeCall, deserializes the reply and maps it to business types with DataTranslator.
 * AuthenticateUser has to run first with a reply that carries a user, because it fills the lookup
 * arrays that the worklist, search, archive and sign-list translations read; until then those
 * arrays are null. SafeCall opens a new client for every attempt. Calls flagged true show a
 * Retry/Cancel dialog on network failures and are sent again on Retry.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;
using System.Collections.Generic;

using NLog;

using ObnoRa.Client.Classes;
using ObnoRa.Client.ProviderReference;
using Classes = ObnoRa.Client.Classes;
using ProviderReference = ObnoRa.Client.ProviderReference;

namespace DraneRia.DataAccess
{
	public class StudyProviderServiceAccess
	{
		/// <summary>
		/// Lookup tables set only by AuthenticateUser, and only when its reply has a user. A failed
		/// login leaves the previous values in place.
		/// </summary>
		public Modality[] Modalities { get; private set; }
		public Clinic[] Clinics { get; private set; }
		public TeachingCollection[] TeachingCollection { get; private set; }
		/// <summary>
		/// Radiologists and Technicians are ordered by FullName and ReadingTeams by Name. Clinics,
		/// Modalities and TeachingCollection keep the order the service sent.
		/// </summary>
		public Staff[] Radiologists { get; private set; }
		public ReadingTeam[] ReadingTeams { get; private set; }
		public Staff[] Technicians { get; private set; }

		/// <summary>
		/// Returning from this method means the user chose Retry. Any other dialog result kills the
		/// current process, so the caller's retry loop never resumes in that case.
		/// </summary>
		private static void ShowCommunicationError(Exception e)
		{
			if (MessageBox.Show("Could not connect to Zalvovel Cloud Servers.\nPlease check your Internet connection.", 
				"Error", 
				MessageBoxButtons.RetryCancel, 
				MessageBoxIcon.Error) != DialogResult.Retry)
			{
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
		}

		/// <summary>
		/// Adapts an Action to the generic overload by returning a dummy true, so both shapes share
		/// one retry loop.
		/// </summary>
		private static void SafeCall(Action<ProviderHostClient> action, bool showConnectionError)
		{
			SafeCall(client =>
			{
				action(client);
				return true;
			}, showConnectionError);
		}

		/// <summary>
		/// Every pass of the loop makes a new client. On success it closes the client and returns
		/// the reply. On failure it aborts the client, logs the exception and decides whether to
		/// retry. Only a CommunicationException or TimeoutException with showConnectionError true
		/// leads to the dialog and another pass. Any other error, or any error with the flag false,
		/// is rethrown to the caller. Because a retried action runs again in full, a request may
		/// reach the service more than once.
		/// </summary>
		private static T SafeCall<T>(Func<ProviderHostClient, T> action, bool showConnectionError)
		{
			while (true)
			{
				using (var client = new ProviderReference.ProviderHostClient())
				{
					try
					{
						var res = action(client);
						// Close sits inside the try, so an error raised while closing also goes
						// through the Abort, log and retry path.
						client.Close();
						return res;
					}
					catch (Exception ex)
					{
						// A channel that has failed can't be closed normally, so it is aborted
						// before the using block disposes it.
						client.Abort();
						LogManager.GetCurrentClassLogger().Error(ex);

						if ((ex is CommunicationException || ex is TimeoutException) && showConnectionError)
						{
							ShowCommunicationError(ex);
						}
						else
						{
							// A bare throw rethrows and keeps the original stack trace for the
							// caller.
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Passes false, so a network failure during login reaches the caller as an exception
		/// instead of a retry dialog. The returned object is never null. If the reply deserializes
		/// to null, the caller gets a result whose fields are all defaults.
		/// </summary>
		public AuthenticateResult AuthenticateUser(bool autoLogin, string authString, string newAuthString, string twoFACode, bool two2FARemember, bool remindTomorrow, string version, string os)
		{
			var res = new AuthenticateResult();

			var infoRes = ContractSerialization.DeserializeObject<Classes.AuthenticateResult>(
				SafeCall(client => client.AuthenticateUser(ContractSerialization.SerializeObject(new Classes.AuthenticateRequest()
				{
					AutoLogin = autoLogin,
					AuthString = authString,
					TwoFACode = twoFACode,
					TwoFARemember = two2FARemember,
					NewAuthString = newAuthString,
					RemindTomorrow = remindTomorrow,
					ViewerVersion = version,
					OSVersion = os
				})), false));

			if (infoRes != null)
			{
				res.ServiceMessage = infoRes.ServiceMessage;
				res.TwoFARememberKey = infoRes.TwoFARememberKey;
				// The service's login error value is cast straight to the client enum, so both
				// enums must share numeric values.
				res.LoginError = (LoginError)infoRes.LoginError;
				res.ClientConfiguration = infoRes.ClientConfiguration;

				// User data, key, prefix and all six lookup tables are set only here. A dictionary
				// that is missing from the reply becomes an empty array rather than null.
				if (infoRes.User != null)
				{
					res.User = DataTranslator.ServiceToBusiness(infoRes);
					res.Key = infoRes.Key;
					res.Prefix = infoRes.Prefix;
				
					Clinics = infoRes.Dictionaries != null && infoRes.Dictionaries.Clinics != null ? 
						infoRes.Dictionaries.Clinics.Select(DataTranslator.ServiceToBusiness).ToArray() :
						new Clinic[0];

					Modalities = infoRes.Dictionaries != null && infoRes.Dictionaries.Modalities != null ?
						infoRes.Dictionaries.Modalities.Select(DataTranslator.ServiceToBusiness).ToArray() :
						new Modality[0];

					TeachingCollection = infoRes.Dictionaries != null && infoRes.Dictionaries.TeachingCollections != null ?
						infoRes.Dictionaries.TeachingCollections.Select(DataTranslator.ServiceToBusiness).ToArray() :
						new TeachingCollection[0];

					Radiologists = infoRes.Dictionaries != null && infoRes.Dictionaries.Radiologists != null ?
						infoRes.Dictionaries.Radiologists.Select(DataTranslator.ServiceToBusiness).OrderBy(t => t.FullName).ToArray() :
						new Staff[0];

					ReadingTeams = infoRes.Dictionaries != null && infoRes.Dictionaries.ReadingTeams != null ?
						infoRes.Dictionaries.ReadingTeams.Select(DataTranslator.ServiceToBusiness).OrderBy(t => t.Name).ToArray() :
						new ReadingTeam[0];

					Technicians = infoRes.Dictionaries != null && infoRes.Dictionaries.Technicians != null ?
						infoRes.Dictionaries.Technicians.Select(DataTranslator.ServiceToBusiness).OrderBy(t => t.FullName).ToArray() :
						new Staff[0];
				}
			}

			return res;
		}

		/// <summary>
		/// Returns the service's boolean as-is.
		/// </summary>
		public bool Set2FA(string key, string code)
		{
			return SafeCall(client => client.Set2FA(
				ContractSerialization.SerializeObject(new AuthenticateSet2FA()
				{
					Key = key,
					Code = code
				})), false);
		}

		/// <summary>
		/// The status sent depends only on isWorksheet: a worksheet is sent as Saved and anything
		/// else as Draft. The document's own status is ignored. The service's integer reply is
		/// returned unchanged.
		/// </summary>
		public int SaveDocument(int encounterId, int[] procedureIds, DocumentData document, bool isWorksheet, bool updateFiles)
		{
			return SafeCall(client => client.SaveDocument(ContractSerialization.SerializeObject(new SaveDocumentRequest()
				{
					EncounterId = encounterId,
					ProcedureIds = procedureIds,
					DocumentId = document.DocumentId,
					FormId = document.FormId,
					TextData = document.TextData,
					DrawData = document.DrawData,
					Status = isWorksheet ? Classes.DocumentStatus.Saved : Classes.DocumentStatus.Draft,
					IsWorksheet = isWorksheet,
					IsAddendum = document.IsAddendum,
					UpdateEncounterFiles = updateFiles
				})), false);
		}

		/// <summary>
		/// Unlike SaveDocument, the document status here comes from docStatus through a numeric
		/// cast. Audio data is always attached, even with a null path. A null review is sent as
		/// null, and empty feedback is sent as null.
		/// </summary>
		public void FinishProcedures(
			int audioDuration, 
			string filePath, 
			int? clinicId, 
			int encounterId, 
			int[] procedureIds,
			int[] toSignIds,
			FinishState status,
			DocumentData document,
			DocumentStatus docStatus,
			string note,
			QualityReviewData review)
		{
			SafeCall(client => client.FinishProcedures(ContractSerialization.SerializeObject(new FinishProceduresRequest()
				{
					EncounterId = encounterId,
					ProcedureIds = procedureIds,
					SignedDocumentIds = toSignIds,
					Status = DataTranslator.BusinessToService(status),
					Document = new Classes.DocumentData()
					{
						DocumentId = document.DocumentId,
						FormId = document.FormId,
						TextData = document.TextData,
						DrawData = document.DrawData,
						Status = (Classes.DocumentStatus)docStatus
					},
					Note = note,
					AudioData = new Classes.AudioData() { FilePath = filePath, Duration = audioDuration },
					Review = review == null ? null : new Classes.QualityReviewData()
					{
						Score = (int)review.Score,
						TechnicianId = review.TechnicianId,
						Feedback = string.IsNullOrEmpty(review.Feedback) ? null : review.Feedback
					}
				})), false);
		}

		/// <summary>
		/// Only the encounter, procedure ids and the two path strings are sent. No file content is
		/// read here.
		/// </summary>
		public void SendAnnotationFile(int encounterId, int[] procedureIds, string sourceFile, string destFile)
		{
			SafeCall(client => client.UploadAnnotationFile(ContractSerialization.SerializeObject(new UploadFileRequest()
				{
					EncounterId = encounterId,
					ProcedureIds = procedureIds,
					SourceFile = sourceFile,
					DestFile = destFile,
				})), false);
		}

		/// <summary>
		/// Passes true, so a network failure shows the retry dialog and the loop repeats until the
		/// user cancels, which ends the process. The caller should pass the returned LastUpdateTick
		/// back as lastFlag on the next ping.
		/// </summary>
		public PingResult PingProvider(long lastFlag, 
			AutoFetchType fetchType, 
			UpdateIntervalEnum worklistUpdateMinutes)
		{
			var res = ContractSerialization.DeserializeObject<PingProviderResponse>(
				SafeCall(client =>
					client.PingProvider(ContractSerialization.SerializeObject(new PingProviderRequest()
						{
							UpdateFlag = lastFlag,
							AutoFetch = (Classes.AutoFetchType)fetchType,
							WorklistUpdateMinutes = (Classes.UpdateIntervalEnum)worklistUpdateMinutes
						})), true));
			// A reply that deserializes to null yields null rather than an empty PingResult.
			if (res == null)
			{
				return null;
			}

			return new PingResult()
			{
				LastUpdateTick = res.LastUpdateTick,
				Worklist = res.LastUpdateTick > lastFlag ? 
					DataTranslator.ServiceToBusiness(
						res.Worklist,
						Modalities,
						Clinics,
						TeachingCollection,
						ReadingTeams).ToArray() :null,
				AutoFetch = (AutoFetchType)res.AutoFetch,
				WorklistUpdateMinutes = (UpdateIntervalEnum)res.WorklistUpdateMinutes,
				ConnectError = res.Error
			};
		}

		/// <summary>
		/// The reply is used without a null check. Staff names are resolved from the staff list in
		/// this reply, not from the Radiologists property.
		/// </summary>
		public RadiologyItem CheckCurrentEncounter(int encounterid, bool moveToWorklist, int? releaseToSharedId)
		{
			var item = ContractSerialization.DeserializeObject<CheckEncounterResponse>(
				SafeCall(client => client.CheckEncounter(ContractSerialization.SerializeObject(new CheckEncounterRequest()
					{
						EncounterId = encounterid,
						ToWorklist = moveToWorklist,
						ReleaseToSharedId = releaseToSharedId
					})), false));
			return DataTranslator.ServiceToBusiness(
				item.Data,
				Modalities,
				Clinics,
				TeachingCollection,
				item.Staffs.Select(DataTranslator.ServiceToBusiness).ToArray(),
				ReadingTeams);
		}

		/// <summary>
		/// clinicIds and modalityIds must be non-null because their Length is read. Empty arrays
		/// and null or empty strings are sent as null, while a null statuses array stays null.
		/// recordIndex and recordCount select the page of results.
		/// </summary>
		public RadiologyItem[] GetSearchWorkList(int[] clinicIds, 
			int[] modalityIds,
			ProcedureStatusEnum[] statuses,
			bool? isEmergency,
			string patStr,
			string refStr,
			string radStr,
			string techStr,
			int? teachingId,
			int? sharedId,
			DateTime? serviceDateFrom,
			DateTime? serviceDateTo,
			string accNo,
			int recordIndex,
			int recordCount)
		{
			return DataTranslator.ServiceToBusiness(
				ContractSerialization.DeserializeObject<SearchListData>(
					SafeCall(client => 
						client.GetSearchList(ContractSerialization.SerializeObject(new SearchRequest()
						{
							ClinicIds = clinicIds.Length == 0 ? null : clinicIds,
							ModalityIds = modalityIds.Length == 0 ? null : modalityIds,
							ProcedureStatuses = statuses == null ? null : statuses.Select(DataTranslator.BusinessToService).ToArray(),
							IsEmergency = isEmergency,
							Patient = string.IsNullOrEmpty(patStr) ? null : patStr,
							Referrer = string.IsNullOrEmpty(refStr) ? null : refStr,
							Radiologist = string.IsNullOrEmpty(radStr) ? null : radStr,
							Technician = string.IsNullOrEmpty(techStr) ? null : techStr,
							TeachingId = teachingId,
							SharedId = sharedId,
							ServiceDateFrom = serviceDateFrom,
							ServiceDateTo = serviceDateTo,
							AccessionNumber = string.IsNullOrEmpty(accNo) ? null : accNo,
							Range = new SearchRange()
							{
								RecordIndex = recordIndex,
								RecordCount = recordCount
							}
						})), false)),
					Modalities,
					Clinics,
					TeachingCollection,
					ReadingTeams).ToArray();
		}

		/// <summary>
		/// Pages the list of encounters to sign with a plain SearchRange and translates it against
		/// the cached lookup tables.
		/// </summary>
		public RadiologyItemReports[] GetEncountersToSign(int recordIndex, int recordCount)
		{
			return DataTranslator.ServiceToBusiness(
				ContractSerialization.DeserializeObject<SignListData>(
					SafeCall(client => client.GetSignList(
						ContractSerialization.SerializeObject(new SearchRange()
						{
							RecordIndex = recordIndex,
							RecordCount = recordCount
						})), false)),
				Modalities,
				Clinics,
				TeachingCollection,
				ReadingTeams).
				ToArray();
		}

		/// <summary>
		/// Same paging and translation as the sign list, applied to the archive list.
		/// </summary>
		public RadiologyItemArchive[] GetRadiologyEncounterArchive(int recordIndex, int recordCount)
		{
			return DataTranslator.ServiceToBusiness(
				ContractSerialization.DeserializeObject<ArchiveListData>(
					SafeCall(client => client.GetArchiveList(
						ContractSerialization.SerializeObject(new SearchRange()
						{
							RecordIndex = recordIndex,
							RecordCount = recordCount
						})), false)),
				Modalities,
				Clinics,
				TeachingCollection,
				ReadingTeams).
				ToArray();
		}

		/// <summary>
		/// Takes the same filters as GetSearchWorkList, plus a peer filter and peer scores, both
		/// sent as integers. A null peerScores array stays null.
		/// </summary>
		public PeerDataList GetPeerWorkList(int[] clinicIds,
			int[] modalityIds,
			ProcedureStatusEnum[] statuses,
			bool? isEmergency,
			string patStr,
			string refStr,
			string radStr,
			string techStr,
			int? teachingId,
			int? sharedId,
			DateTime? serviceDateFrom,
			DateTime? serviceDateTo,
			string accNo,
			PeerFilterType peerFilter,
			PeerScore[] peerScores,
			int recordIndex,
			int recordCount)
		{
			var res = ContractSerialization.DeserializeObject<PeerListData>(
				SafeCall(client => client.GetPeerList(ContractSerialization.SerializeObject(new PeerRequest()
					{
						ClinicIds = clinicIds.Length == 0 ? null : clinicIds,
						ModalityIds = modalityIds.Length == 0 ? null : modalityIds,
						ProcedureStatuses = statuses == null ? null : statuses.Select(DataTranslator.BusinessToService).ToArray(),
						IsEmergency = isEmergency,
						Patient = string.IsNullOrEmpty(patStr) ? null : patStr,
						Referrer = string.IsNullOrEmpty(refStr) ? null : refStr,
						Radiologist = string.IsNullOrEmpty(radStr) ? null : radStr,
						Technician = string.IsNullOrEmpty(techStr) ? null : techStr,
						TeachingId = teachingId,
						SharedId = sharedId,
						ServiceDateFrom = serviceDateFrom,
						ServiceDateTo = serviceDateTo,
						AccessionNumber = string.IsNullOrEmpty(accNo) ? null : accNo,
						Range = new SearchRange()
						{
							RecordIndex = recordIndex,
							RecordCount = recordCount
						},
						PeerFilter = (int)peerFilter,
						PeerScores = peerScores == null ? null : peerScores.Select(t => (int)t).ToArray()
					})), false));
			if (res == null)
			{
				return null;
			}

			// The reply's staff list is translated once and shared by the encounter and peer-item
			// mappings below.
			var staffs = res.Staffs.Select(DataTranslator.ServiceToBusiness).ToArray();

			return new PeerDataList()
			{
				Encounters = res.Worklist.Select(t => DataTranslator.ServiceToBusiness(t, Modalities, Clinics, TeachingCollection, staffs, ReadingTeams)).ToArray(),
				PeerItems = res.PeerList.Select(t => DataTranslator.ServiceToBusiness(t, staffs)).ToArray()
			};
		}

		/// <summary>
		/// Passes true, so network failures go through the retry dialog.
		/// </summary>
		public EncounterFiles GetEncounterFiles(int encounterId, bool histroyReports)
		{
			var res = ContractSerialization.DeserializeObject<FilesData>(
				SafeCall(client => client.GetEncounterFiles(ContractSerialization.SerializeObject(new GetEncounterFilesRequest()
					{
						EncounterId = encounterId,
						HistoryReports = histroyReports
					})), true));

			// A missing reply or a missing file list yields null rather than an empty
			// EncounterFiles.
			if (res == null || res.Files == null)
			{
				return null;
			}

			return new EncounterFiles()
			{
				Files = res.Files.Where(t => !string.IsNullOrEmpty(t.SaveFileName) && System.IO.File.Exists(t.SaveFileName))
				.Select(DataTranslator.ServiceToBusiness).ToArray(),
				CheckSum = res.FileCheckSum
			};
		}

		/// <summary>
		/// Uses the retry dialog for network failures. The out flag and the state list both come
		/// straight from the reply, which is used without a null check.
		/// </summary>
		public EncounterStateInfo[] GetEncounterStatuses(DownloadEncounter[] encounters, bool relevantOnly, out bool freeSpaceLimit)
		{
			var res = ContractSerialization.DeserializeObject<GetEncounterStatusesResponse>(
				SafeCall(client => client.GetEncounterStatuses(ContractSerialization.SerializeObject(new Classes.StatusesRequest()
					{
						Encounters = encounters.Select(DataTranslator.BusinessToService).ToArray(),
						RelevantOnly = relevantOnly
					})), true));

			// The out parameter is assigned before the states are mapped, so the caller gets it
			// whenever this method returns normally.
			freeSpaceLimit = res.ReachedFreeSpaceLimit;
			return res.States.Select(DataTranslator.ServiceToBusiness).ToArray();
		}

		public void RemoveDownload(IEnumerable<DownloadEncounter> items)
		{
			// A null or empty sequence skips the service call entirely. The sequence is enumerated
			// twice, once by Any and once by Select.
			if (items != null && items.Any())
			{
				SafeCall(client => client.RemoveDownload(ContractSerialization.SerializeObject(new Classes.DownloadEncountersRequest()
						{
							Items = items.Select(DataTranslator.BusinessToService).ToArray()
						})), true);
			}
		}

		public void DownloadEncounters(IEnumerable<DownloadEncounter> items)
		{
			// Same guard as RemoveDownload: nothing is sent for a null or empty sequence.
			if (items != null && items.Any())
			{
				SafeCall(client => client.DownloadEncounters(ContractSerialization.SerializeObject(new Classes.DownloadEncountersRequest()
					{
						Items = items.Select(DataTranslator.BusinessToService).ToArray()
					})), true);
			}
		}

		public void SetEncounterAttributes(int encounterId, EncounterEmergencyStatus status, int? teachingId)
		{
			SafeCall(client => client.UpdateEncounter(ContractSerialization.SerializeObject(new UpdateEncounterRequest()
				{
					EncounterId = encounterId,
					EmergencyStatus = DataTranslator.BusinessToService(status),
					TeachingCollectionId = teachingId
				})), false);
		}

		public void SetProcedureStatus(int[] procedureIds, ProcedureStatusEnum status)
		{
			SafeCall(client => client.SetProcedureStatus(ContractSerialization.SerializeObject(new SetProcedureStatusRequest()
				{
					ProcedureIds = procedureIds,
					Status = DataTranslator.BusinessToService(status)
				})), false);
		}

		/// <summary>
		/// Unlike FinishProcedures, data must be non-null, because its fields are read directly.
		/// Empty feedback is still sent as null.
		/// </summary>
		public void SetQualityRating(int[] procedureIds, QualityReviewData data)
		{
			SafeCall(client => client.SetQualityRating(ContractSerialization.SerializeObject(new SetQualityRatingRequest()
				{
					ProcedureIds = procedureIds,
					Review = new Classes.QualityReviewData()
					{
						Score = (int)data.Score,
						TechnicianId = data.TechnicianId,
						Feedback = string.IsNullOrEmpty(data.Feedback) ? null : data.Feedback
					}
				})), false);
		}

		/// <summary>
		/// Shared by the three peer update methods. The reply's staff list is translated once and
		/// used to resolve the people on each returned item.
		/// </summary>
		private PeerListItem[] GetPeerResult(UpdatePeerResponse data)
		{
			var staffs = data.Staffs.Select(DataTranslator.ServiceToBusiness).ToArray();
			return data.Items.Select(t => DataTranslator.ServiceToBusiness(t, staffs)).ToArray();
		}

		public PeerListItem[] SetPeerStatuses(int[] procedureIds, PeerStatus status)
		{
			return  GetPeerResult(ContractSerialization.DeserializeObject<UpdatePeerResponse>(
				SafeCall(client => client.SetPeerStatus(ContractSerialization.SerializeObject(new SetPeerStatusRequest()
					{
						ProcedureIds = procedureIds,
						Status = (int)status
					})), false)));
		}

		public PeerListItem[] SetPeerReviewer(int[] procedureIds, int? reviewerId)
		{
			return GetPeerResult(ContractSerialization.DeserializeObject<UpdatePeerResponse>(
				SafeCall(client => client.SetPeerReviewer(ContractSerialization.SerializeObject(new SetPeerReviewerRequest()
					{
						ProcedureIds = procedureIds,
						ReviewerId = reviewerId
					})), false)));
		}

		public PeerListItem[] SetPeerScore(IEnumerable<PeerListItem> peers)
		{
			// The peers are sent as a serialized array, with status and score enums cast to
			// integers. The reviewer, reviewee and payload are sent unchanged.
			return GetPeerResult(ContractSerialization.DeserializeObject<UpdatePeerResponse>(
				SafeCall(client => client.SetPeerScore(ContractSerialization.SerializeObject(
					peers.Select(t => new Classes.PeerListItem()
						{
							ProcedureId = t.ProcedureId,
							Status = (int)t.Status,
							ReviewerId = t.ReviewerId,
							RevieweeId = t.RevieweeId,
							Payload = t.Payload,
							Score = (int)t.Score
						}).ToArray())), false)));
		}

		/// <summary>
		/// The note and its owner are translated separately and then combined. The reply is used
		/// without a null check.
		/// </summary>
		public EncounterNote AddEncounterNote(int encounterId, string text)
		{
			var res = ContractSerialization.DeserializeObject<AddEncounterNoteResponse>(
				SafeCall(client => client.AddEncounterNote(ContractSerialization.SerializeObject(new AddEncounterNoteRequest()
					{
						EncounterId = encounterId,
						Content = text
					})), false));

			return DataTranslator.ServiceToBusiness(res.Note, DataTranslator.ServiceToBusiness(res.Owner));
		}

		public void DeleteEncounterNote(int noteId)
		{
			// The note id is passed directly, without a serialized request object.
			SafeCall(client => client.DeleteNote(noteId), false);
		}

		public bool SetAddendumCancel(int documentId)
		{
			// Takes a raw id like DeleteEncounterNote and returns the service's boolean.
			return SafeCall(client => client.SetAddendumCancel(documentId), false);
		}

		public FileSpec[] SetDocumentStatus(int[] documentIds, DocumentStatus status)
		{
			// The reply deserializes to an array of service FileSpec values, which are mapped one
			// by one to business FileSpec objects.
			var res = ContractSerialization.DeserializeObject<Classes.FileSpec[]>(SafeCall(client => client.SetDocumentStatus(
				ContractSerialization.SerializeObject(new SetDocumentStatusRequest()
			{
				DocumentIds = documentIds,
				Status = DataTranslator.BusinessToService(status)
			})), false));

			// A null reply yields null, not an empty array.
			if (res == null)
			{
				return null;
			}

			return res.Select(DataTranslator.ServiceToBusiness).ToArray();
		}

		public void ClearCache(bool allData)
		{
			// The flag is passed straight to the service without serialization.
			SafeCall(client => client.ClearCache(allData), false);
		}

		public void SetEncounterParked(int[] encounterIds, bool isParked)
		{
			SafeCall(client => client.SetEncounterParked(ContractSerialization.SerializeObject(new SetEncounterParkedRequest()
				{
					EncounterIds = encounterIds,
					IsParked = isParked
				})), false);
		}

		public void SetEncounterAssigned(int[] encounterIds, int keyId, bool isSharedTeam)
		{
			SafeCall(client => client.SetEncounterAssigned(ContractSerialization.SerializeObject(new SetEncounterAssignedRequest()
				{
					EncounterIds = encounterIds,
					KeyId = keyId,
					IsSharedTeam = isSharedTeam
				})), false);
		}

		public RadiologyItem[] SetEncounterUserWorklist(int[] encounterIds, bool backToShared)
		{
			// The reply is used without a null check.
			var result = ContractSerialization.DeserializeObject<SetEncounterUserWorklistResponse>(
				             SafeCall(client => client.SetEncounterUserWorklist(
					ContractSerialization.SerializeObject(new SetEncounterUserWorklistRequest()
						{
							EncounterIds = encounterIds,
							BackToShared = backToShared
						})), false));

			// The Staffs translation sits inside the per-item lambda, so it runs again for every
			// returned item. Each item is resolved against the same staff list.
			return result.Items.Select(t => DataTranslator.ServiceToBusiness(
				t,
				Modalities,
				Clinics,
				TeachingCollection,
				result.Staffs.Select(DataTranslator.ServiceToBusiness).ToArray(),
				ReadingTeams)).ToArray();
		}
	}
}
