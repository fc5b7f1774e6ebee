/*
 * Sends commands to WelreVan by writing each MMessageBase subclass as an XML file and moving it
 * into the folder given to Init. The public command methods build a message and call SendMessage,
 * which by default appends it to a locked list and signals a background thread. ThreadProc drains
 * that list in order, writing one file per message with a 100 ms gap. Init must run before queued
 * messages can go out, and Dispose stops the thread. Login credentials pass through EncryptString
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using DraneRia.DataAccess.Model;

namespace WelreVan
{
    public class WelreVanSender : System.IDisposable
    {
        string _messagePath;
        /// <summary>
        /// _eventMessage wakes the worker, _threadLock guards the FIFO queue _threadList, and
        /// _threadWorking tells the worker to stop once it is woken.
        /// </summary>
        AutoResetEvent _eventMessage = new AutoResetEvent(false);
        ReaderWriterLockSlim _threadLock = new ReaderWriterLockSlim();
        List<MMessageBase> _threadList = new List<MMessageBase>();
        Thread _thread;
        bool _threadWorking = true;

        public void Init(string path)
        {
            _messagePath = path;
            // Only the first call starts the thread; later calls just change the target folder,
            // which the next Send reads.
            if (_thread == null)
            {
                _threadWorking = true;
                _eventMessage.Reset();
                _thread = new Thread(new ThreadStart(ThreadProc));
                _thread.IsBackground = true;
                _thread.Name = "WelreVan Messages";
                _thread.Start();
            }
        }

        private void Send(MMessageBase message)
        {
            // The name is the tick count in hex, and _1, _2 and so on are appended while a file of
            // that name already exists in the temp folder, e.g. X.xml, then X_1.xml.
            var fileName = DateTime.Now.Ticks.ToString("X");
            var tempFile = fileName + ".xml";
            var i = 0;

            var tempPath = Path.Combine(Path.GetTempPath(), tempFile);
            while (File.Exists(tempPath))
            {
                i++;
                tempFile = $"{fileName}_{i}.xml";
                tempPath = Path.Combine(Path.GetTempPath(), tempFile);
            }

            // Writing to the temp folder first and then moving means the watched folder only ever
            // receives a complete file. Any exception ends in the catch, and nothing is retried.
            try
            {
                var text = MMessageBase.SerializeToString(message);
                File.WriteAllText(tempPath, text);

                // move file to watched folder here to start WelreVan action
                File.Move(tempPath, Path.Combine(_messagePath, tempFile));
            }
            catch (Exception)
            {
            }
        }

        private void ThreadProc()
        {
            while (true)
            {
                // An AutoResetEvent folds several Set calls made before the wait into one wake-up,
                // which is why the loop below drains the whole list rather than sending one
                // message.
                _eventMessage.WaitOne();
                if (!_threadWorking) break;

                MMessageBase message = null;
                bool finish = true;
                do
                {
                    // finish becomes true once a removal leaves the list empty, or when the list
                    // was already empty. Messages added during a Send are picked up by the next
                    // pass or the next signal.
                    _threadLock.EnterWriteLock();
                    if (_threadList.Any())
                    {
                        message = _threadList[0];
                        _threadList.RemoveAt(0);
                        finish = !_threadList.Any();
                    }
                    _threadLock.ExitWriteLock();

                    if (message != null)
                    {
                        Send(message);
                        // Consecutive files reach the folder at least 100 ms apart, in queue
                        // order.
                        Thread.Sleep(100);
                    }
                } while (!finish);
            }
        }

        /// <summary>
        /// With notWait the file is written at once on the caller's thread, skipping the queue, so
        /// it can arrive before messages that are still queued. Otherwise the message is queued and
        /// the worker is signalled, and the call returns before the file exists.
        /// </summary>
        private void SendMessage(MMessageBase message, bool notWait = false)
        {
            if (notWait)
            {
                Send(message);
                return;
            }

            _threadLock.EnterWriteLock();
            _threadList.Add(message);
            _eventMessage.Set();
            _threadLock.ExitWriteLock();
        }

        #region Encode password
        /// <summary>
        /// The key is the 16-byte MD5 of password, copied into 24 bytes as bytes 0-15 followed by
        /// bytes 0-7 again, so TripleDES runs in its two-key form with the first key repeated. ECB
        /// with the provider's default PKCS7 padding encrypts each 8-byte block alone, so the
        /// output length rounds up to a multiple of 8; for example, 10 bytes give 16.
        /// </summary>
        public byte[] Encrypt(byte[] data, byte[] password)
        {
            using (var tdes = new TripleDESCryptoServiceProvider())
            {
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    var key = md5.ComputeHash(password);
                    var keyBytes = new byte[24];

                    Buffer.BlockCopy(key, 0, keyBytes, 0, key.Length);
                    Buffer.BlockCopy(key, 0, keyBytes, key.Length, 8);

                    tdes.Key = keyBytes;
                    tdes.Mode = CipherMode.ECB;

                    var transform = tdes.CreateEncryptor();
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Blank text gives an empty string, and a blank password returns the text unchanged.
        /// Otherwise both are encoded with encoding, and the ciphertext is returned as Base64 on
        /// one line.
        /// </summary>
        public string EncryptString(string text, string password, Encoding encoding)
        {
            if (String.IsNullOrWhiteSpace(text))
                return string.Empty;

            if (String.IsNullOrWhiteSpace(password))
                return text;

            return Convert.ToBase64String(Encrypt(encoding.GetBytes(text), encoding.GetBytes(password)), Base64FormattingOptions.None);
        }
        #endregion

        #region Messages
        public void Login(string host, string userName, string password, string key)
        {
            SendMessage(new MMessageLogin
            {
                Username = EncryptString((!String.IsNullOrEmpty(host) ? (host + "\\") : "") + userName, key, Encoding.Unicode),
                Password = EncryptString(password, key, Encoding.Unicode)
            });
        }

        public void Logout(bool notWait = false)
        {
            SendMessage(new MMessageLogout(), notWait);
        }

        public void Exit(bool notWait = false)
        {
            SendMessage(new MMessageExit(), notWait);
        }

        public void Show()
        {
            SendMessage(new MMessageShow());
        }

        public void Hide()
        {
            SendMessage(new MMessageHide());
        }

        public void OpenReport(List<string> accessionNumbers, string mrn, string issuerGuid)
        {
            SendMessage(new MMessageOpenReport()
            {
                AccessionNumbers = accessionNumbers,
                MedicalRecordNumber = mrn,
                IssuerGuid = issuerGuid
            });
        }

        public void CloseCurrentReport(CloseReportOption option)
        {
            SendMessage(new MMessageCloseCurrentReport()
            {
                Option = option
            });
        }

        public void CloseReportByAccession(string accessionNumber, CloseReportOption option)
        {
            SendMessage(new MMessageCloseReportByAccession()
            {
                AccessionNumber = accessionNumber,
                Option = option
            });
        }

        public void SaveCurrentReport()
        {
            SendMessage(new MMessageSaveCurrentReport());
        }

        public void DeleteCurrentReport()
        {
            SendMessage(new MMessageDeleteCurrentReport());
        }

        public void AddAccession(string accessionNumber)
        {
            SendMessage(new MMessageAddAccession()
            {
                AccessionNumber = accessionNumber
            });
        }

        public void RemoveAccession(string accessionNumber)
        {
            SendMessage(new MMessageRemoveAccession()
            {
                AccessionNumber = accessionNumber
            });
        }

        /// <summary>
        /// This overload sends a SetTokenValue message carrying the given token name and value.
        /// </summary>
        public void RemoveAccession(string tokenName, string tokenValue)
        {
            SendMessage(new MMessageSetTokenValue()
            {
                TokenName = tokenName,
                TokenValue = tokenValue
            });
        }

        public void ShowMessageBox(string text, MessageDialogType dialogType)
        {
            SendMessage(new MMessageShowMessageBox()
            {
                Text = text,
                DialogType = dialogType
            });
        }

        public void LogMessage(string text)
        {
            SendMessage(new MMessageLogMessage()
            {
                Text = text,
            });
        }
        #endregion

        /// <summary>
        /// The flag is cleared before Set, so the woken worker breaks out instead of draining, and
        /// messages still queued are not written. A worker that is mid-drain finishes that pass
        /// first. A thread still running after one second is aborted.
        /// </summary>
        public void Dispose()
        {
            _threadWorking = false;
            _eventMessage.Set();
            if (_thread != null && !_thread.Join(1000)) _thread.Abort();
            _thread = null;
        }
    }
}
