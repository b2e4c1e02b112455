using System;
using System.Collections.Generic;

namespace ArchiveCatalog
{
    /// <summary>
    /// Class containing the instructions to delete and upload files.
    /// </summary>
    internal class FileIndex<TValue>
    {
        /// <summary>
        /// Files are nested by description, then folder id, then file id, so lookups and per-folder
        /// counts avoid scanning everything.
        /// </summary>
        private readonly Dictionary<ArchiveKey, DescriptionBucket<TValue>> descriptions = new Dictionary<ArchiveKey, DescriptionBucket<TValue>>();

        /// <summary>
        /// Adds an instruction
        /// </summary>
        public void StoreFile(FileRecord instructions, TValue isDeletion)
        {
            // Check is IndexDescription instruction exist in the dictionary
            if (!descriptions.TryGetValue(instructions.Description, out DescriptionBucket<TValue> folderIdDictionary))
            {
                // Add a new instruction
                folderIdDictionary = new DescriptionBucket<TValue>();
                descriptions.Add(instructions.Description, folderIdDictionary);
            }

            // Check if the FolderId instruction exist in the dictionary
            if (!folderIdDictionary.Folders.TryGetValue(instructions.FolderId, out FolderFiles<TValue> fileIdDictionary))
            {
                // Add a new instruction
                fileIdDictionary = new FolderFiles<TValue>();
                folderIdDictionary.Folders.Add(instructions.FolderId, fileIdDictionary);
            }

            // Storing a file id that is already present replaces its value instead of throwing, so
            // a later call overwrites an earlier one.
            fileIdDictionary.Files[instructions.FileId] = new KeyValuePair<IFileIdentity, TValue>(instructions, isDeletion);
        }

        /// <summary>
        /// Checks if a given instruction exist
        /// </summary>
        public bool TryGetFile(FileRecord instruction, out TValue isDeletion)
        {
            // The out value is reset first so every false return leaves it at the default.
            isDeletion = default(TValue);

            // Check is IndexDescription instruction exist in the dictionary
            if (!descriptions.TryGetValue(instruction.Description, out DescriptionBucket<TValue> folderIdDictionary))
            {
                return false;
            }

            // Check if the FolderId instruction exist in the dictionary
            if (!folderIdDictionary.Folders.TryGetValue(instruction.FolderId, out FolderFiles<TValue> fileIdDictionary))
            {
                return false;
            }

            if (!fileIdDictionary.Files.TryGetValue(instruction.FileId, out KeyValuePair<IFileIdentity, TValue> isInstructionDeletion))
            {
                return false;
            }

            isDeletion = isInstructionDeletion.Value;
            return true;
        }

        /// <summary>
        /// Removes an instruction. This function doesn't see if the instruction has been modified.
        /// </summary>
        public bool RemoveFile(FileRecord instruction)
        {
            // Check is IndexDescription instruction exist in the dictionary
            if (!descriptions.TryGetValue(instruction.Description, out DescriptionBucket<TValue> folderIdDictionary))
            {
                return false;
            }

            // Check if the FolderId instruction exist in the dictionary
            if (!folderIdDictionary.Folders.TryGetValue(instruction.FolderId, out FolderFiles<TValue> fileIdDictionary))
            {
                return false;
            }

            if (!fileIdDictionary.Files.TryGetValue(instruction.FileId, out KeyValuePair<IFileIdentity, TValue> isInstructionDeletion))
            {
                return false;
            }

            // The folder bucket is dropped once it empties, so CountInFolder and enumeration see
            // no empty folders.
            bool success = fileIdDictionary.Files.Remove(instruction.FileId);

            // Clean up
            if (fileIdDictionary.Files.Count == 0)
            {
                // Only the folder level is cleaned up; an empty description bucket stays in the
                // dictionary.
                folderIdDictionary.Folders.Remove(instruction.FolderId);
            }

            return success;
        }

        /// <summary>
        /// Gets for all stored instructions, if it is a deletion and which instruction it is.
        /// </summary>
        public IEnumerable<KeyValuePair<IFileIdentity, TValue>> GetAllEntries()
        {
            // Order follows dictionary enumeration and is not guaranteed; changing the index while
            // iterating will throw.
            foreach (KeyValuePair<ArchiveKey, DescriptionBucket<TValue>> folderIdDeleteInstructions in descriptions)
            {
                foreach (KeyValuePair<Guid, FolderFiles<TValue>> fileIdDeleteInstructions in folderIdDeleteInstructions.Value.Folders)
                {
                    foreach (KeyValuePair<Guid, KeyValuePair<IFileIdentity, TValue>> instruction in fileIdDeleteInstructions.Value.Files)
                    {
                        yield return instruction.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of instructions for a given index description with a given FolderId
        /// </summary>
        public int CountInFolder(ArchiveKey instruction, Guid folderId)
        {
            // Check is IndexDescription instruction exist in the dictionary
            if (!descriptions.TryGetValue(instruction, out DescriptionBucket<TValue> folderIdDictionary))
            {
                return 0;
            }

            // Check if the FolderId instruction exist in the dictionary
            if (!folderIdDictionary.Folders.TryGetValue(folderId, out FolderFiles<TValue> fileIdDictionary))
            {
                return 0;
            }

            return fileIdDictionary.Files.Count;
        }

        private class DescriptionBucket<TBucketValue>
        {
            /// <summary>
            /// Key = FolderId in which the instruction must be applied.
            /// </summary>
            public readonly Dictionary<Guid, FolderFiles<TBucketValue>> Folders = new Dictionary<Guid, FolderFiles<TBucketValue>>();
        }

        private class FolderFiles<TFileValue>
        {
            /// <summary>
            /// Key = FileId
            /// </summary>
            public readonly Dictionary<Guid, KeyValuePair<IFileIdentity, TFileValue>> Files = new Dictionary<Guid, KeyValuePair<IFileIdentity, TFileValue>>();
        }
    }
}
