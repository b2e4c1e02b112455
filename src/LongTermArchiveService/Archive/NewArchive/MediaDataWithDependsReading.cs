/*
 * Reads one media chunk at a file position and, if asked, follows PrevFilePosition links backward
 * through chunk headers to read the chunks it depends on. The caller supplies readHeader and
 * readData, so this code never opens files itself. For streams flagged as having B-frames, a chunk
 * with fewer than four non-null dependencies gets one more backward pass. A broken link sets
 * NeedDependens instead of failing.
 */
using System.Linq;
using LongTermArchiveService.Archive.Archiving;

namespace LongTermArchiveService.Archive.NewArchive
{
	internal class MediaDataWithDependsReading
	{
		public static FileReadingResult ReadMediaDataWithDepends(FileMediaChunkHeader fileMediaChunkHeader,
			FileReaderUtils.ReadHeaderDelegate readHeader, FileReaderUtils.ReadDataDelegate readData,
			bool needDependencies)
		{
			var dependencesCount = fileMediaChunkHeader.PayloadDependenciesCount;
			var result = new FileReadingResult
			{
				FileReadingStatus = FileReadingStatuses.Success,
				Results = new FileMediaChunkWithDependencies[1]
			};
			if (!needDependencies)
			{
				result.Results[0] = new FileMediaChunkWithDependencies
				{
					DependenciesOfChunk = new FileMediaReadChunk[0],
					Chunk = readData(fileMediaChunkHeader.CurFilePosition)
				};

				return result;
			}
			result.Results[0] = new FileMediaChunkWithDependencies { DependenciesOfChunk = new FileMediaReadChunk[dependencesCount] };
			var first = true;
			// Dependencies are stored oldest-first. With PayloadDependenciesCount 2 the loop runs
			// i = 2, 1, 0. On i = 2 the chunk itself goes into Chunk, the chunk one link back goes
			// into index 1, and the chunk two links back goes into index 0.
			for (int i = dependencesCount; i >= 0; i--)
			{
				if (!first)
				{
					// If the chain starts before the array is full, the lower indices stay null.
					// The method then returns with NeedDependens and skips the B-frame handling.
					if (fileMediaChunkHeader.PrevFilePosition == -1)
					{
						result.FileReadingStatus = FileReadingStatuses.NeedDependens;
						break;
					}
					fileMediaChunkHeader = readHeader(fileMediaChunkHeader.PrevFilePosition);
				}
				var position = fileMediaChunkHeader.CurFilePosition;
				var data = result.Results[0];
				if (first)
				{
					data.Chunk = readData(position);
				}
				else
				{
					data.DependenciesOfChunk[i] = readData(position);
				}

				if (first)
				{
					first = false;
				}
			}

			if (result.FileReadingStatus == FileReadingStatuses.NeedDependens)
			{
				return result;
			}

			// Only streams flagged as having B-frames need the extra pass, and only while fewer
			// than four dependencies are non-null.
			if (!IsVideoStreamHasBFrames(result.Results[0]))
			{
				return result;
			}
			if (IsEnoughDependenciesForStreamWithBFramesDecoding(result.Results[0]))
			{
				return result;
			}
			var resultWithBframesDependencies = ReadBFramesAdditionalDependencies(readHeader, readData, result);
			return resultWithBframesDependencies;
		}

		public static bool IsVideoStreamHasBFrames(FileMediaChunkWithDependencies chunkWithDependencies)
		{
			return chunkWithDependencies.Chunk.MediaChunk.Chunk.FrameInfo.IsSourceStreamHasBFrames;
		}

		/// <summary>
		/// For a B-frame stream still short of four dependencies, this replaces any existing
		/// dependencies with four references to the chunk itself, so the count check passes.
		/// </summary>
		public static void AddIndependentFramesCopysAsDependenciesIfNeed(ref FileMediaChunkWithDependencies chunkWithDependencies)
		{
			if (!IsVideoStreamHasBFrames(chunkWithDependencies))
			{
				return;
			}
			if (IsEnoughDependenciesForStreamWithBFramesDecoding(chunkWithDependencies))
			{
				return;
			}
			chunkWithDependencies.DependenciesOfChunk = new FileMediaReadChunk[4];
			for (var i = 0; i < chunkWithDependencies.DependenciesOfChunk.Length; i++)
			{
				chunkWithDependencies.DependenciesOfChunk[i] = chunkWithDependencies.Chunk;
			}
		}

		private static bool IsEnoughDependenciesForStreamWithBFramesDecoding(FileMediaChunkWithDependencies chunkWithDependencies)
		{
			return chunkWithDependencies.CountOfNotNull >= 4;
		}

		/// <summary>
		/// Starts from the oldest dependency already read, or from the chunk itself if it has none,
		/// and reads one more link back. The result is the previous chunk's run followed by the
		/// existing dependencies. With no dependencies, the array holds only that run.
		/// </summary>
		private static FileReadingResult ReadBFramesAdditionalDependencies(FileReaderUtils.ReadHeaderDelegate readHeader,
			FileReaderUtils.ReadDataDelegate readData, FileReadingResult result)
		{
			var chunk = result.Results[0];
			var isNoDependents = chunk.Chunk.ChunkHeader.PayloadDependenciesCount == 0;
			var prevChunk = isNoDependents
				? chunk.Chunk
				: chunk.DependenciesOfChunk[0];
			var founded = result.FileReadingStatus;
			ReadPreviousChunkWithDependencies(readHeader, readData, prevChunk, ref founded, out var dependencies);
			if (!isNoDependents)
			{
				var extendedWithDependens = dependencies.ToList();
				extendedWithDependens.AddRange(chunk.DependenciesOfChunk);
				dependencies = extendedWithDependens.ToArray();
			}
			result.Results[0].DependenciesOfChunk = dependencies;
			result.FileReadingStatus = founded;
			return result;
		}

		/// <summary>
		/// Puts the previous chunk at the last index and its predecessors below it. A header with
		/// zero dependencies is treated as needing four, so the array then has five slots. With no
		/// previous chunk the array is four nulls, and if the chain ends early the lower slots stay
		/// null. Both cases set NeedDependens.
		/// </summary>
		private static void ReadPreviousChunkWithDependencies(FileReaderUtils.ReadHeaderDelegate readHeader,
			FileReaderUtils.ReadDataDelegate readData, FileMediaReadChunk chunk,
			ref FileReadingStatuses currentFileReadingStatus, out FileMediaReadChunk[] previousChunks)
		{
			var prevPosition = chunk.ChunkHeader.PrevFilePosition;
			if (prevPosition == -1)
			{
				previousChunks = new FileMediaReadChunk[4];
				currentFileReadingStatus = FileReadingStatuses.NeedDependens;
				return;
			}

			var prevChunk = readHeader(prevPosition);
			var dependencesCount = prevChunk.PayloadDependenciesCount == 0 ? 4 : prevChunk.PayloadDependenciesCount;
			previousChunks = new FileMediaReadChunk[dependencesCount + 1];
			var first = true;
			for (var i = dependencesCount; i >= 0; i--)
			{
				if (!first)
				{
					if (prevChunk.PrevFilePosition == -1)
					{
						currentFileReadingStatus = FileReadingStatuses.NeedDependens;
						return;
					}
					prevChunk = readHeader(prevChunk.PrevFilePosition);
				}

				var ch = readData(prevChunk.CurFilePosition);
				previousChunks[i] = ch;

				if (first)
				{
					first = false;
				}
			}
		}
	}
}
