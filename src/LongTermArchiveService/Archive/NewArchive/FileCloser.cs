/*
 * Scans every synchronizer in a StorageWriteSynchronizerHolder and raises ClosingFile for each one
 * whose current writer reports ShouldClose, so that the subscriber can close the file. The writer
 * check and the event both run under the synchronizer's ObjLocker, so the handler runs while that
 * lock is held.
 */
using System;
using System.Collections.Generic;

namespace LongTermArchiveService.Archive.NewArchive
{
    internal class FileCloser : IFileCloser
    {
        public event Action<StorageWriteSynchronizer> ClosingFile;

        /// <summary>
        /// The delegate passed in becomes the first handler. A null delegate is accepted, because
        /// raising goes through a null-conditional invoke.
        /// </summary>
        public FileCloser(Action<StorageWriteSynchronizer> closingFile)
        {
            ClosingFile = closingFile;
        }

        public void CloseFiles(StorageWriteSynchronizerHolder syncHolder)
        {
            foreach (KeyValuePair<MediaDescriptionInternal, StorageWriteSynchronizer> descriptionData in syncHolder)
            {
                StorageWriteSynchronizer synchronizer = descriptionData.Value;
                // The holder may carry a null synchronizer for a description, and that entry is
                // skipped.
                if (synchronizer == null)
                {
                    continue;
                }

                lock (synchronizer.ObjLocker)
                {
                    if (synchronizer.FileWriter != null) //если не null
                    {
                        //то она точно не закрыта ни кем. Т.к. Закрытый File уничтожается
                        if (synchronizer.FileWriter.ShouldClose())
                        {
                            RaiseClosingFile(synchronizer);
                        }
                    }
                }
            }
        }

        private void RaiseClosingFile(StorageWriteSynchronizer synchronizer)
        {
            ClosingFile?.Invoke(synchronizer);
        }
    }
}
