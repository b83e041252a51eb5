/*
 * Describes one uploaded chunk, parsed from the client's JSON form field; Index is zero-based
 * against TotalCount.
 */
namespace devextreme_chunkUploadingCore
{
    public class ChunkMetadata
    {
        public long Index { get; set; }

        public int TotalCount { get; set; }

        public long FileSize { get; set; }

        public string FileName { get; set; }

        public string FileType { get; set; }

        public string FileGuid { get; set; }
    }
}
