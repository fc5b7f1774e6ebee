namespace ObnoRa.Client.ProviderReference {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ProviderHostClient : System.ServiceModel.ClientBase<ProviderHost>, ProviderHost {
        
        public ProviderHostClient() {
        }
        
        public ProviderHostClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ProviderHostClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProviderHostClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProviderHostClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] AuthenticateUser(byte[] request) {
            return base.Channel.AuthenticateUser(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> AuthenticateUserAsync(byte[] request) {
            return base.Channel.AuthenticateUserAsync(request);
        }
        
        public bool Set2FA(byte[] request) {
            return base.Channel.Set2FA(request);
        }
        
        public System.Threading.Tasks.Task<bool> Set2FAAsync(byte[] request) {
            return base.Channel.Set2FAAsync(request);
        }
        
        public byte[] PingProvider(byte[] request) {
            return base.Channel.PingProvider(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> PingProviderAsync(byte[] request) {
            return base.Channel.PingProviderAsync(request);
        }
        
        public byte[] GetSearchList(byte[] request) {
            return base.Channel.GetSearchList(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetSearchListAsync(byte[] request) {
            return base.Channel.GetSearchListAsync(request);
        }
        
        public byte[] GetPeerList(byte[] request) {
            return base.Channel.GetPeerList(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetPeerListAsync(byte[] request) {
            return base.Channel.GetPeerListAsync(request);
        }
        
        public byte[] GetArchiveList(byte[] request) {
            return base.Channel.GetArchiveList(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetArchiveListAsync(byte[] request) {
            return base.Channel.GetArchiveListAsync(request);
        }
        
        public byte[] GetSignList(byte[] request) {
            return base.Channel.GetSignList(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetSignListAsync(byte[] request) {
            return base.Channel.GetSignListAsync(request);
        }
        
        public byte[] SetPeerStatus(byte[] request) {
            return base.Channel.SetPeerStatus(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> SetPeerStatusAsync(byte[] request) {
            return base.Channel.SetPeerStatusAsync(request);
        }
        
        public byte[] SetPeerReviewer(byte[] request) {
            return base.Channel.SetPeerReviewer(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> SetPeerReviewerAsync(byte[] request) {
            return base.Channel.SetPeerReviewerAsync(request);
        }
        
        public byte[] SetPeerScore(byte[] request) {
            return base.Channel.SetPeerScore(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> SetPeerScoreAsync(byte[] request) {
            return base.Channel.SetPeerScoreAsync(request);
        }
        
        public byte[] GetEncounterStatuses(byte[] request) {
            return base.Channel.GetEncounterStatuses(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetEncounterStatusesAsync(byte[] request) {
            return base.Channel.GetEncounterStatusesAsync(request);
        }
        
        public byte[] GetEncounterFiles(byte[] request) {
            return base.Channel.GetEncounterFiles(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetEncounterFilesAsync(byte[] request) {
            return base.Channel.GetEncounterFilesAsync(request);
        }
        
        public int SaveDocument(byte[] request) {
            return base.Channel.SaveDocument(request);
        }
        
        public System.Threading.Tasks.Task<int> SaveDocumentAsync(byte[] request) {
            return base.Channel.SaveDocumentAsync(request);
        }
        
        public void FinishProcedures(byte[] request) {
            base.Channel.FinishProcedures(request);
        }
        
        public System.Threading.Tasks.Task FinishProceduresAsync(byte[] request) {
            return base.Channel.FinishProceduresAsync(request);
        }
        
        public void SetProcedureStatus(byte[] request) {
            base.Channel.SetProcedureStatus(request);
        }
        
        public System.Threading.Tasks.Task SetProcedureStatusAsync(byte[] request) {
            return base.Channel.SetProcedureStatusAsync(request);
        }
        
        public void SetQualityRating(byte[] request) {
            base.Channel.SetQualityRating(request);
        }
        
        public System.Threading.Tasks.Task SetQualityRatingAsync(byte[] request) {
            return base.Channel.SetQualityRatingAsync(request);
        }
        
        public void DownloadEncounters(byte[] request) {
            base.Channel.DownloadEncounters(request);
        }
        
        public System.Threading.Tasks.Task DownloadEncountersAsync(byte[] request) {
            return base.Channel.DownloadEncountersAsync(request);
        }
        
        public void RemoveDownload(byte[] request) {
            base.Channel.RemoveDownload(request);
        }
        
        public System.Threading.Tasks.Task RemoveDownloadAsync(byte[] request) {
            return base.Channel.RemoveDownloadAsync(request);
        }
        
        public void UpdateEncounter(byte[] request) {
            base.Channel.UpdateEncounter(request);
        }
        
        public System.Threading.Tasks.Task UpdateEncounterAsync(byte[] request) {
            return base.Channel.UpdateEncounterAsync(request);
        }
        
        public byte[] SetDocumentStatus(byte[] request) {
            return base.Channel.SetDocumentStatus(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> SetDocumentStatusAsync(byte[] request) {
            return base.Channel.SetDocumentStatusAsync(request);
        }
        
        public void SetEncounterParked(byte[] request) {
            base.Channel.SetEncounterParked(request);
        }
        
        public System.Threading.Tasks.Task SetEncounterParkedAsync(byte[] request) {
            return base.Channel.SetEncounterParkedAsync(request);
        }
        
        public void SetEncounterAssigned(byte[] request) {
            base.Channel.SetEncounterAssigned(request);
        }
        
        public System.Threading.Tasks.Task SetEncounterAssignedAsync(byte[] request) {
            return base.Channel.SetEncounterAssignedAsync(request);
        }
        
        public byte[] SetEncounterUserWorklist(byte[] request) {
            return base.Channel.SetEncounterUserWorklist(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> SetEncounterUserWorklistAsync(byte[] request) {
            return base.Channel.SetEncounterUserWorklistAsync(request);
        }
        
        public void UploadAnnotationFile(byte[] request) {
            base.Channel.UploadAnnotationFile(request);
        }
        
        public System.Threading.Tasks.Task UploadAnnotationFileAsync(byte[] request) {
            return base.Channel.UploadAnnotationFileAsync(request);
        }
        
        public byte[] AddEncounterNote(byte[] request) {
            return base.Channel.AddEncounterNote(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> AddEncounterNoteAsync(byte[] request) {
            return base.Channel.AddEncounterNoteAsync(request);
        }
        
        public void DeleteNote(int noteId) {
            base.Channel.DeleteNote(noteId);
        }
        
        public System.Threading.Tasks.Task DeleteNoteAsync(int noteId) {
            return base.Channel.DeleteNoteAsync(noteId);
        }
        
        public bool SetAddendumCancel(int documentId) {
            return base.Channel.SetAddendumCancel(documentId);
        }
        
        public System.Threading.Tasks.Task<bool> SetAddendumCancelAsync(int documentId) {
            return base.Channel.SetAddendumCancelAsync(documentId);
        }
        
        public byte[] CheckEncounter(byte[] request) {
            return base.Channel.CheckEncounter(request);
        }
        
        public System.Threading.Tasks.Task<byte[]> CheckEncounterAsync(byte[] request) {
            return base.Channel.CheckEncounterAsync(request);
        }
        
        public void ClearCache(bool allData) {
            base.Channel.ClearCache(allData);
        }
        
        public System.Threading.Tasks.Task ClearCacheAsync(bool allData) {
            return base.Channel.ClearCacheAsync(allData);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ObnoRa.Client.ProviderReference.ProviderHost")]
    public interface ProviderHost {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/AuthenticateUser", ReplyAction="http://tempuri.org/ProviderHost/AuthenticateUserResponse")]
        byte[] AuthenticateUser(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/AuthenticateUser", ReplyAction="http://tempuri.org/ProviderHost/AuthenticateUserResponse")]
        System.Threading.Tasks.Task<byte[]> AuthenticateUserAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/Set2FA", ReplyAction="http://tempuri.org/ProviderHost/Set2FAResponse")]
        bool Set2FA(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/Set2FA", ReplyAction="http://tempuri.org/ProviderHost/Set2FAResponse")]
        System.Threading.Tasks.Task<bool> Set2FAAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/PingProvider", ReplyAction="http://tempuri.org/ProviderHost/PingProviderResponse")]
        byte[] PingProvider(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/PingProvider", ReplyAction="http://tempuri.org/ProviderHost/PingProviderResponse")]
        System.Threading.Tasks.Task<byte[]> PingProviderAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetSearchList", ReplyAction="http://tempuri.org/ProviderHost/GetSearchListResponse")]
        byte[] GetSearchList(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetSearchList", ReplyAction="http://tempuri.org/ProviderHost/GetSearchListResponse")]
        System.Threading.Tasks.Task<byte[]> GetSearchListAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetPeerList", ReplyAction="http://tempuri.org/ProviderHost/GetPeerListResponse")]
        byte[] GetPeerList(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetPeerList", ReplyAction="http://tempuri.org/ProviderHost/GetPeerListResponse")]
        System.Threading.Tasks.Task<byte[]> GetPeerListAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetArchiveList", ReplyAction="http://tempuri.org/ProviderHost/GetArchiveListResponse")]
        byte[] GetArchiveList(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetArchiveList", ReplyAction="http://tempuri.org/ProviderHost/GetArchiveListResponse")]
        System.Threading.Tasks.Task<byte[]> GetArchiveListAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetSignList", ReplyAction="http://tempuri.org/ProviderHost/GetSignListResponse")]
        byte[] GetSignList(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetSignList", ReplyAction="http://tempuri.org/ProviderHost/GetSignListResponse")]
        System.Threading.Tasks.Task<byte[]> GetSignListAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerStatus", ReplyAction="http://tempuri.org/ProviderHost/SetPeerStatusResponse")]
        byte[] SetPeerStatus(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerStatus", ReplyAction="http://tempuri.org/ProviderHost/SetPeerStatusResponse")]
        System.Threading.Tasks.Task<byte[]> SetPeerStatusAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerReviewer", ReplyAction="http://tempuri.org/ProviderHost/SetPeerReviewerResponse")]
        byte[] SetPeerReviewer(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerReviewer", ReplyAction="http://tempuri.org/ProviderHost/SetPeerReviewerResponse")]
        System.Threading.Tasks.Task<byte[]> SetPeerReviewerAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerScore", ReplyAction="http://tempuri.org/ProviderHost/SetPeerScoreResponse")]
        byte[] SetPeerScore(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetPeerScore", ReplyAction="http://tempuri.org/ProviderHost/SetPeerScoreResponse")]
        System.Threading.Tasks.Task<byte[]> SetPeerScoreAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetEncounterStatuses", ReplyAction="http://tempuri.org/ProviderHost/GetEncounterStatusesResponse")]
        byte[] GetEncounterStatuses(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetEncounterStatuses", ReplyAction="http://tempuri.org/ProviderHost/GetEncounterStatusesResponse")]
        System.Threading.Tasks.Task<byte[]> GetEncounterStatusesAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetEncounterFiles", ReplyAction="http://tempuri.org/ProviderHost/GetEncounterFilesResponse")]
        byte[] GetEncounterFiles(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/GetEncounterFiles", ReplyAction="http://tempuri.org/ProviderHost/GetEncounterFilesResponse")]
        System.Threading.Tasks.Task<byte[]> GetEncounterFilesAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SaveDocument", ReplyAction="http://tempuri.org/ProviderHost/SaveDocumentResponse")]
        int SaveDocument(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SaveDocument", ReplyAction="http://tempuri.org/ProviderHost/SaveDocumentResponse")]
        System.Threading.Tasks.Task<int> SaveDocumentAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/FinishProcedures", ReplyAction="http://tempuri.org/ProviderHost/FinishProceduresResponse")]
        void FinishProcedures(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/FinishProcedures", ReplyAction="http://tempuri.org/ProviderHost/FinishProceduresResponse")]
        System.Threading.Tasks.Task FinishProceduresAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetProcedureStatus", ReplyAction="http://tempuri.org/ProviderHost/SetProcedureStatusResponse")]
        void SetProcedureStatus(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetProcedureStatus", ReplyAction="http://tempuri.org/ProviderHost/SetProcedureStatusResponse")]
        System.Threading.Tasks.Task SetProcedureStatusAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetQualityRating", ReplyAction="http://tempuri.org/ProviderHost/SetQualityRatingResponse")]
        void SetQualityRating(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetQualityRating", ReplyAction="http://tempuri.org/ProviderHost/SetQualityRatingResponse")]
        System.Threading.Tasks.Task SetQualityRatingAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/DownloadEncounters", ReplyAction="http://tempuri.org/ProviderHost/DownloadEncountersResponse")]
        void DownloadEncounters(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/DownloadEncounters", ReplyAction="http://tempuri.org/ProviderHost/DownloadEncountersResponse")]
        System.Threading.Tasks.Task DownloadEncountersAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/RemoveDownload", ReplyAction="http://tempuri.org/ProviderHost/RemoveDownloadResponse")]
        void RemoveDownload(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/RemoveDownload", ReplyAction="http://tempuri.org/ProviderHost/RemoveDownloadResponse")]
        System.Threading.Tasks.Task RemoveDownloadAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/UpdateEncounter", ReplyAction="http://tempuri.org/ProviderHost/UpdateEncounterResponse")]
        void UpdateEncounter(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/UpdateEncounter", ReplyAction="http://tempuri.org/ProviderHost/UpdateEncounterResponse")]
        System.Threading.Tasks.Task UpdateEncounterAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetDocumentStatus", ReplyAction="http://tempuri.org/ProviderHost/SetDocumentStatusResponse")]
        byte[] SetDocumentStatus(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetDocumentStatus", ReplyAction="http://tempuri.org/ProviderHost/SetDocumentStatusResponse")]
        System.Threading.Tasks.Task<byte[]> SetDocumentStatusAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterParked", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterParkedResponse")]
        void SetEncounterParked(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterParked", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterParkedResponse")]
        System.Threading.Tasks.Task SetEncounterParkedAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterAssigned", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterAssignedResponse")]
        void SetEncounterAssigned(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterAssigned", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterAssignedResponse")]
        System.Threading.Tasks.Task SetEncounterAssignedAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterUserWorklist", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterUserWorklistResponse")]
        byte[] SetEncounterUserWorklist(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetEncounterUserWorklist", ReplyAction="http://tempuri.org/ProviderHost/SetEncounterUserWorklistResponse")]
        System.Threading.Tasks.Task<byte[]> SetEncounterUserWorklistAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/UploadAnnotationFile", ReplyAction="http://tempuri.org/ProviderHost/UploadAnnotationFileResponse")]
        void UploadAnnotationFile(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/UploadAnnotationFile", ReplyAction="http://tempuri.org/ProviderHost/UploadAnnotationFileResponse")]
        System.Threading.Tasks.Task UploadAnnotationFileAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/AddEncounterNote", ReplyAction="http://tempuri.org/ProviderHost/AddEncounterNoteResponse")]
        byte[] AddEncounterNote(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/AddEncounterNote", ReplyAction="http://tempuri.org/ProviderHost/AddEncounterNoteResponse")]
        System.Threading.Tasks.Task<byte[]> AddEncounterNoteAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/DeleteNote", ReplyAction="http://tempuri.org/ProviderHost/DeleteNoteResponse")]
        void DeleteNote(int noteId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/DeleteNote", ReplyAction="http://tempuri.org/ProviderHost/DeleteNoteResponse")]
        System.Threading.Tasks.Task DeleteNoteAsync(int noteId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetAddendumCancel", ReplyAction="http://tempuri.org/ProviderHost/SetAddendumCancelResponse")]
        bool SetAddendumCancel(int documentId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/SetAddendumCancel", ReplyAction="http://tempuri.org/ProviderHost/SetAddendumCancelResponse")]
        System.Threading.Tasks.Task<bool> SetAddendumCancelAsync(int documentId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/CheckEncounter", ReplyAction="http://tempuri.org/ProviderHost/CheckEncounterResponse")]
        byte[] CheckEncounter(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/CheckEncounter", ReplyAction="http://tempuri.org/ProviderHost/CheckEncounterResponse")]
        System.Threading.Tasks.Task<byte[]> CheckEncounterAsync(byte[] request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/ClearCache", ReplyAction="http://tempuri.org/ProviderHost/ClearCacheResponse")]
        void ClearCache(bool allData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ProviderHost/ClearCache", ReplyAction="http://tempuri.org/ProviderHost/ClearCacheResponse")]
        System.Threading.Tasks.Task ClearCacheAsync(bool allData);
    }
}
