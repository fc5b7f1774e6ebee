/*
 * Data records for queued tasks and the server access they use. EnqueuedData alone has logic: it
 * applies queued procedure finishes and addendum removals to a client encounter.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json;
using NLog;
using ObnoRa.Client;
using ObnoRa.Client.Classes;

namespace ObnoRa.Source
{
    public class AccessParam
    {
        public string ServerUrl;
        public string AuthString;
    }

    public class FileAudio
    {
        public string FilePath;
        public int Duration;
    }

    /// <summary>
    /// These fields are common to every task kind. Newtonsoft.Json skips NextAtempt, so after a
    /// serialize and deserialize round trip it comes back as default(DateTime).
    /// </summary>
    public class TaskData
    {
        public string TaskId;
        public int ClientId;
        public int UserId;
        public int EncounterId;
        public int[] ProcedureIds;
        [JsonIgnore]
        public DateTime NextAtempt;
    }

    public class EnqueuedData
    {
        public int[] ProcedureIds;
        public int[] AddendumIds;

        /// <summary>
        /// Finishes enqueued procedures and removes enqueued addendums from work encounter
        /// </summary>
        public void CheckEncounter(ObnoRa.Client.Classes.Encounter encounter)
        {
            // Procedures is enumerated without a null check, so the encounter must carry it
            // whenever ProcedureIds is set.
            if (ProcedureIds != null)
            {
                foreach (var pr in encounter.Procedures.Where(t => ProcedureIds.Contains(t.Id)))
                {
                    pr.Finish();
                }
            }
            if (AddendumIds != null && encounter.AddendumRequests != null)
            {
                // Keeps only the addendum requests whose Id is not queued, and stores an empty
                // result as null rather than as an empty array.
                encounter.AddendumRequests = encounter.AddendumRequests.Where(t => 
                                !AddendumIds.Contains(t.Id)).ToArray();
                if (encounter.AddendumRequests.Length == 0)
                    encounter.AddendumRequests = null;
            }
        }

    }

    /// <summary>
    /// Each subclass adds the payload of one task kind to the ids and retry time it inherits from
    /// TaskData.
    /// </summary>
    public class TaskFinish : TaskData
    {
        public FinishState ProcedureStatus;
        public DocumentData Document;
        public AudioData Audio;
        public string Note;
        public int[] SignedDocumentIds;
        public QualityReviewData Review;
    }

    public class TaskUploadFile : TaskData
    {
        public bool ToCompressed;
        public string FilePath;
        public FileType FileType;
    }

    public class TaskReview : TaskData
    {
        public QualityReviewData Review;
    }

}
