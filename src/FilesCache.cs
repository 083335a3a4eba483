using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Telderix.Applications.Common
{
    public class FilesCache : IDisposable 
    {
        #region Private Constants

        /// <summary>
        /// Default buffer size when reading from a supplied file; 250 megabytes
        /// </summary>

        private const int DEFAULT_READ_BUFFER_SIZE = 250 * 1024 * 1024;

        /// <summary>
        /// Default buffer size when writing to the index file; 250 megabytes
        /// </summary>

        private const int DEFAULT_WRITE_BUFFER_SIZE = 250 * 1024 * 1024;

        /// <summary>
        /// The length of an index file record; 2 + 8 + 4
        /// </summary>

        private const int INDEX_REC_SIZE = 14;

        #endregion

        #region Public Delegates

        public delegate void AllFilesLoadedDelegate(int filesLoaded);

        /// <summary>
        /// Delegate invoked when an error occurs while indexing the cached file
        /// </summary>
        /// <param name="errorMessage">
        /// Description of the error that occurred
        /// </param>

        public delegate void ErrorDelegate(string errorMessage);

        /// <summary>
        /// Delegate invoked after a file has been cached
        /// </summary>
        /// <param name="fileName">
        /// The file that was cached
        /// </param>

        public delegate void FileLoadedDelegate(string fileName);

        /// <summary>
        /// Delegate invoked when more records are indexed
        /// </summary>
        /// <param name="linesInCache">
        /// The total number of records that have been indexed
        /// </param>

        public delegate void MoreRecordsAddedDelegate(long linesInCache);

        #endregion

        #region Private Variables

        /// <summary>
        /// A list of fully qualified file name/paths for all files to be indexed
        /// and placed in the cache
        /// </summary>

        private List<string> filesToCache;

        /// <summary>
        /// The total number of records that have been indexed
        /// </summary>

        private long recordCount;

        private FileStream indexWriteStream;
        private FileStream indexReadStream;
        private BinaryReader indexReader;
        private BinaryWriter indexWriter;

        /// <summary>
        /// Flag that can be set by outside action to stop the cacheing of files and
        /// indexing of records
        /// </summary>

        private bool stopReading;

        /// <summary>
        /// Thread used to populate the cache of files given to us
        /// </summary>

        private Thread workerThread;

        /// <summary>
        /// Open streams to the cached data files, in the order they were indexed
        /// </summary>

        private List<FileStream> dataFileStreams = new List<FileStream>();

        /// <summary>
        /// Flag indicating whether the index file is deleted when the cache is disposed
        /// </summary>

        private bool deleteIndexFileOnClose = true;

        #endregion

        #region Public Events

        /// <summary>
        /// Event fired off after a file has been cached
        /// </summary>

        public event FileLoadedDelegate FileLoaded;

        /// <summary>
        /// Event fired off after all files have been cached
        /// </summary>

        public event AllFilesLoadedDelegate AllFilesLoaded;

        /// <summary>
        /// Event fired every 100,000 records
        /// </summary>

        public event MoreRecordsAddedDelegate MoreRecordsAdded;

        /// <summary>
        /// Event fired if there was an error indexing a file
        /// </summary>

        public event ErrorDelegate Error;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor takes the fully qualified filenames of the files to be cached 
        /// and indexed. This class supports indexing across files as though it were
        /// a single file, and allows for records to span index boundaries. Files may
        /// be of any size, and are indexed in the order supplied in the list parameter.
        /// </summary>
        /// <param name="filesToCache">
        /// the fully qualified file names of the files to be cached and indexed
        /// </param>

        public FilesCache(List<string> filesToCache)
        {
            maxBufferSize = DEFAULT_READ_BUFFER_SIZE;
            this.filesToCache = filesToCache;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The maximum size of the memory buffer used when reading contents to index
        /// </summary>

        public int MaxBufferSize
        {
            get
            {
                return this.maxBufferSize;
            }
        }

        /// <summary>
        /// The number of records that were read from the supplied files and indexed
        /// </summary>

        public long RecordCount
        {
            get
            {
                return this.recordCount;
            }
        }

        /// <summary>
        /// The number of files in the cache
        /// </summary>

        public int FilesInCache
        {
            get
            {
                return FileNamesCached.Count;
            }
        }

        /// <summary>
        /// The combined size, in bytes, of the files in cache
        /// </summary>

        public long SizeOfFilesInCache
        {
            get
            {
                long fileSize = 0;
                foreach (FileStream fs in this.dataFileStreams)
                {
                    fileSize += fs.Length;
                }

                return fileSize;
            }
        }

        /// <summary>
        /// Flag that can be set by outside action to stop the cacheing of files and
        /// indexing of records
        /// </summary>

        public bool StopReading
        {
            get
            {
                return this.stopReading;
            }

            set
            {
                this.stopReading = value;
            }
        }

        /// <summary>
        /// Defines the fully qualified filenames (including path) of the files to be
        /// cached and indexed
        /// </summary>

        public List<string> FileNamesCached
        {
            get
            {
                return this.filesToCache;
            }
        }

        /// <summary>
        /// Indicates whether the index file is deleted when the cache is disposed
        /// </summary>

        public bool DeleteIndexFileOnClose
        {
            get
            {
                return this.deleteIndexFileOnClose;
            }

            set
            {
                this.deleteIndexFileOnClose = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Call to populate cache of files. 
        /// </summary>

        public void PopulateTheCache()
        {
            this.stopReading = false;
            this.workerThread = new Thread(IndexFiles);
            this.workerThread.Name = "FilesCache";
            this.workerThread.Start();
        }

        /// <summary>
        /// Indexer to the underlying files. Uses a parallel index file created when the files
        /// were indexed with PopulateTheCache method call. If the index, or record, requested is
        /// equal to or greater than the number of records read from the cached files, an
        /// IndexOutOfRange exception will be thrown.
        /// </summary>
        /// <param name="index">
        /// The record within the cached files to access.
        /// </param>

        public string this [int index]
        {
            get
            {
                // Only records already indexed are readable. Reads are allowed while indexing is
                // still running.
                if (index < this.recordCount && index >= 0)
                {
                    OffsetAndLength recordOffsetAndLength = this.ReadIndexRecord(index);
                    byte[] buffer = new byte[recordOffsetAndLength.Length];

                    // Seek and Read share this stream's position, so concurrent calls on one
                    // instance interfere with each other.
                    FileStream dataStream = this.dataFileStreams[recordOffsetAndLength.StreamIndex];
                    dataStream.Seek(recordOffsetAndLength.Offset, SeekOrigin.Begin);
                    dataStream.Read(buffer, 0, buffer.Length);

                    System.Text.UTF8Encoding dataDecoder = new System.Text.UTF8Encoding(true);
                    return dataDecoder.GetString(buffer);
                }

                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Method to retrieve a line of text from the cached files
        /// </summary>
        /// <returns>
        /// Requested record from supplied cached files
        /// </returns>

        public string GetLine (int index)
        {
            return this [index];
        }

        /// <summary>
        /// Method to find a line of text from the cached files
        /// </summary>
        /// <param name="textToFind">
        /// The string of characters to look for in the line of text
        /// </param>
        /// <param name="startIndex">
        /// The index at which to start searching. Files can be searched in segments
        /// to allow for display of a "Find Next" type function if there are lots of
        /// records to search through.
        /// </param>
        /// <returns>
        /// The index of the records matching the criteria searched. If the value returned
        /// is -1, the text was not found in the range supplied.
        /// </returns>

        public int Find (
            string textToFind, int startIndex)
        {
            int indexFound = -1;
            string lineToBeSearched;

            // Searches only records indexed so far. A startIndex at or beyond the count returns
            // -1.
            for (int index = startIndex; index < this.recordCount; index++)
            {
                lineToBeSearched = this.GetLine (index);
                if (lineToBeSearched.Contains(textToFind))
                {
                    indexFound = index;
                    break;
                }
            }

            return indexFound;
        }

        /// <summary>
        /// Method to find a line of text from the rows indicated in the supplied 
        /// list of filtered row indexes.
        /// </summary>
        /// <param name="textToFind">
        /// The string of characters to look for in the line of text
        /// </param>
        /// <param name="startIndex">
        /// The starting index at which the subset to be searched
        /// and is defined for the search.
        /// </param>
        /// <returns>
        /// The index of the records matching the criteria searched. If the value returned
        /// is -1, the text was not found in the range supplied.
        /// </returns>

        public int FindWithinSubset (
            string textToFind, int startIndex, List<int> filteredRowIndexes)
        {
            int indexFound = -1;
            string lineToBeSearched;

            for (int filteredRowIndex = startIndex;
                      filteredRowIndex < filteredRowIndexes.Count; filteredRowIndex++)
            {
                lineToBeSearched = this.GetLine (filteredRowIndexes[filteredRowIndex]);
                if (lineToBeSearched.Contains(textToFind))
                {
                    indexFound = filteredRowIndex;
                    break;
                }
            }

            return indexFound;
        }

        #endregion

        #region Private Variables

        bool disposed = false;

        // readonly because we only set it once when class is constructed
        private readonly int maxBufferSize;

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);           
        }

        // Protected implementation of Dispose pattern.
        private void Dispose(bool disposing)
        {
            if (!this.disposed) 
            {
                if (disposing)
                {
                    this.DisposeOfFileStreams();
                }

                disposed = true;
            }
        }
        #endregion

        #region DisposeOfFileStreams method

        private void DisposeOfFileStreams()
        {
            // Setting this first signals the worker thread to stop before its streams are closed.
            this.stopReading = true;
            if (null != this.workerThread && Thread.CurrentThread != this.workerThread)
                this.workerThread.Join();

            // dispose of any data file streams
            foreach (FileStream fileStream in this.dataFileStreams)
            {
                if (null != fileStream)
                    fileStream.Dispose();
            }
            this.dataFileStreams.Clear();

            if (null != this.indexWriteStream)
            {
                string indexFileNamePath = this.indexWriteStream.Name;

                // close the index read stream
                if (null != this.indexReadStream)
                    this.indexReadStream.Close();

                // close index write stream
                this.indexWriteStream.Close();

                // delete the index file
                if (this.deleteIndexFileOnClose)
                {
                    File.Delete(indexFileNamePath);
                }
            }
        }

        #endregion

        #region Miscellaneous Private Methods

        /// <summary>
        /// Create an index file stream for writing index information
        /// </summary>
        /// <param name="filesToCache">
        /// The collection of fully qualified file names to be cached and indexed
        /// </param>
        /// <returns></returns>

        private FileStream GetIndexFileWriteStream(List<string> filesToCache)
        {            
            StringBuilder fileList = new StringBuilder();
            foreach (string fileName in filesToCache)
            {
                fileList.Append(fileName);
            }

            // The name comes from the hash of the concatenated paths plus the file count, so the
            // same list maps to the same file, and FileMode.Create overwrites it.
            string indexFileName = string.Format(
                "{0}Cache{1}_{2}.index", AppDomain.CurrentDomain.BaseDirectory,
                    fileList.ToString().GetHashCode(), filesToCache.Count);

            return new FileStream(
                indexFileName, FileMode.Create, FileAccess.ReadWrite,
                    FileShare.Read, DEFAULT_WRITE_BUFFER_SIZE);
        }

        /// <summary>
        /// Opens an index file for read access
        /// </summary>

        private FileStream GetIndexFileReadStream(string indexFileNamePath)
        {
            return File.Open(
                indexFileNamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Method to index all files in the cache. An index file is created that simply consists
        /// of a series of Int16 types, a large integer (Int64) and an integer (Int32). These 
        /// three values are the file index, file offset and length of the record in the given file. 
        /// The index file is just the same three values repeated over and over. Once you have
        /// this index info, it is a simple matter (look at the indexer for this class) to retrieve
        /// any record from among several hundred thousand in the cache. The indexer simply has
        /// to look up three values at the index (n * 14 offset in the index file) that was
        /// passed to it. These three values are used to seed a read function that actually
        /// retrieves the actual record out of the cache file.
        /// </summary>

            private void IndexFiles()
        {
            int index;
            int remainder = 0;

            try
            {
                // create an API to write to the cache index file
                this.indexWriteStream = this.GetIndexFileWriteStream(this.FileNamesCached);
                // A second stream on the same index file lets lookups read while the writer
                // appends. This depends on the write stream being opened with FileShare.Read and
                // this one with FileShare.ReadWrite.
                this.indexReadStream = this.GetIndexFileReadStream(indexWriteStream.Name);
                // Sorting runs after the index file name is derived from the unsorted list, so the
                // hash reflects the list as supplied. It also drops missing or empty paths before
                // indexing.
                this.SortFilesToCacheByModifiedDate();

                // set up the binary writer
                this.indexWriter = new BinaryWriter(this.indexWriteStream);

                // set up binary reader
                this.indexReader = new BinaryReader(this.indexReadStream);

                // create a buffer to read chunks of the file we're caching. We
                // read in chunks, looking for CR/LF, CR or LF to terminate records.
                // When we have a record (line of information), we write the offset,
                // stream index (and record length) to the index file stream. This will
                // work for one or more large files increasing memory consumption only
                // slightly.
                byte[] buffer =
                    new byte[Math.Min(
                        this.GetLargestFileSize(this.FileNamesCached), this.maxBufferSize)];

                // read a chunk from the file
                int bytesRead;
                int readOffset;
                long bytesExpectedToRead;
                FileStream dataFileStream;
                foreach (string fileToCache in this.FileNamesCached)
                {
                    if (!StopReading)
                    {
                        // open a stream to the current file
                        readOffset = 0;
                        // Buffer sequence numbers restart for each file because offsets are per
                        // file.
                        index = 0;
                        dataFileStream = File.Open(fileToCache, 
                                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        this.dataFileStreams.Add(dataFileStream);

                        bytesExpectedToRead = dataFileStream.Length;

                        while (!StopReading && bytesExpectedToRead > 0)
                        {
                            // Reading resumes at readOffset, so a short read is topped up on the
                            // next pass. The buffer is indexed only once it is full, the file is
                            // exhausted, a read returns 0 or StopReading is set.
                            bytesRead = dataFileStream.Read(buffer, readOffset, buffer.Length - readOffset);
                            readOffset += bytesRead;
                            bytesExpectedToRead -= bytesRead;
                            // A file that shrank while it was read ends here.
                            if (0 == bytesRead)
                                bytesExpectedToRead = 0;
                            // Continuing here skips IndexBuffer until the buffer has filled. This
                            // keeps each buffer sequence number matched to exactly buffer.Length
                            // bytes of the file.
                            if (!StopReading && 0 != bytesExpectedToRead && readOffset < buffer.Length)
                                continue;

                            this.IndexBuffer(buffer, 
                                index++, ref remainder, readOffset,
                                Convert.ToInt16(this.dataFileStreams.Count - 1), 
                                (0==bytesExpectedToRead));
                            readOffset = 0;
                        }
                    }

                    FireFileLoadedEvent(fileToCache);
                }

                // indicate we're all done
                FireAllFilesLoadedEvent(this.FileNamesCached.Count);
            }
            catch (Exception exc)
            {
                FireErrorEvent(exc.Message);
            }
        }

        /// <summary>
        /// Scans bytesInBuffer bytes of one buffer for line ends and writes one index record per
        /// non-empty line. remainder carries the length of a line left open at the end of the
        /// previous buffer of the same file.
        /// </summary>
        private void IndexBuffer(
            byte[] buffer, int bufferSeqNo, ref int remainder, int bytesInBuffer,
                Int16 streamIndex, bool lastblock)
        {
            int recordLength = remainder;
            // Records become visible to the indexer only once they are flushed.
            long recordsWritten = this.recordCount;
            // Records can span two reads, so a record's start lies before this buffer's first
            // byte. Example: a 100-byte buffer, the third read (sequence number 2) and 7 carried
            // bytes give an offset of 100 * 2 - 7 = 193. The offset is built from buffer.Length,
            // not from bytes read, so it holds only while every read but the last fills the whole
            // buffer.
            long recordOffset = (long)buffer.Length * bufferSeqNo - remainder;
            for (int index = 0; index < bytesInBuffer; index++)
            {
                if (StopReading)
                    break;

                // check for a CR if line terminator is a CR/LF, otherwise
                // a carriage return should suffice
                if (10 == buffer[index] || 13 == buffer[index])
                {
                    // write the record to the index file
                    if (0 < recordLength)
                    {
                        // write the index record
                        WriteIndexRecord(streamIndex, recordOffset, recordLength);
                        recordsWritten++;
                        recordOffset += recordLength;
                        recordLength = 0;

                        // Fires once every 100,000 records. The count is cumulative across all
                        // files.
                        if (0 == recordsWritten % 100000)
                        {
                            this.indexWriter.Flush();
                            this.recordCount = recordsWritten;
                            FireMoreRecordsAddedEvent(this.recordCount);
                        }
                    }

                    // set up for the next line
                    recordOffset++;
                }
                else
                {
                    recordLength++;
                }
            }

            // if there was a dangling record (not terminated by CR, LF or CRLF)
            // account for it in the index
            if (lastblock && 0 < recordLength)
            {
                string errorMessage = 
                    string.Format("The last or only record of the file could not be processed. It should be terminated with " +
                                  "a carriage return, line feed or both.\nRecord length: {0}", recordLength.ToString("###,##0"));
                FireErrorEvent(errorMessage);

                // write the index record
                WriteIndexRecord(streamIndex, recordOffset, recordLength);
                recordsWritten++;
                recordLength = 0;
            }

            // if we're not in the midst of bailing out, flush the writer to be safe
            if (!StopReading)
            {
                // Flushing makes the new index records visible through the separate read stream,
                // which the indexer may use while indexing continues.
                this.indexWriter.Flush();
                this.recordCount = recordsWritten;
            }

            // set remainder
            remainder = recordLength;
        }

        /// <summary>
        /// Iterates list of files to cache and returns size of largest file. If a file size is negative,
        /// meaning that the file is 2GB or larger, the maximum buffer size is returned
        /// </summary>
        /// <param name="files">
        /// The list of files to cache
        /// </param>
        /// <returns></returns>

        private int GetLargestFileSize(List<string> files)
        {
            int fileSize = 0;
            int size;
            foreach (string file in files)
            {
                // Casting a length of 2 GB or more to int can go negative, which is taken as "use
                // the maximum buffer". Lengths that wrap to a positive value are not caught.
                size = (int)new FileInfo(file).Length;
                if (0 > size)
                {
                    fileSize = this.maxBufferSize;
                    break;
                }

                fileSize = Math.Max(size, fileSize);
            }

            return fileSize;
        }

        /// <summary>
        /// Read stream positioned to index request and returns a struct with the offset
        /// and length of the record requested
        /// </summary>
        /// <param name="index">
        /// Record index from the "n-1" data file perspective
        /// </param>
        /// <returns></returns>

        private OffsetAndLength ReadIndexRecord(int index)
        {
            // find the record we're interested in
            this.indexReadStream.Seek((long)index * INDEX_REC_SIZE, SeekOrigin.Begin);
            byte[] indexRecord = this.indexReader.ReadBytes(INDEX_REC_SIZE);

            // get the binary values we stored
            Int16 streamIndex = BitConverter.ToInt16(indexRecord, 0);
            // These field positions (0, 2, 10) must match the layout written in WriteIndexRecord.
            Int64 offset = BitConverter.ToInt64(indexRecord, 2);
            Int32 length = BitConverter.ToInt32(indexRecord, 10);

            // pack them into a struct
            OffsetAndLength offsetAndLength = new OffsetAndLength(streamIndex, offset, length);

            return offsetAndLength;
        }

        /// <summary>
        /// Writes an index record indicating where to find the start of a record in the
        /// file indicated by the streamIndex parameter and the offset in the file
        /// </summary>
        /// <param name="streamIndex">
        /// The File stream index to the file containing the record that is starting at
        /// offset and has a length indicated by length
        /// </param>
        /// <param name="offset">
        /// The byte offset into the file at which the record indicated by streamIndex
        /// and with length can be retrieved.
        /// </param>
        /// <param name="length">
        /// The number of bytes that comprise the record that is indicated by the offset
        /// parameter for the file referenced by the streamIndex parameter.
        /// </param>
        /// <returns></returns>

        private bool WriteIndexRecord(Int16 streamIndex, long offset, int length)
        {
            bool success = true;

            try
            {
                byte[] buffer = new byte[INDEX_REC_SIZE];
                byte[] streamIndexBuffer = BitConverter.GetBytes(streamIndex);
                byte[] offsetBuffer = BitConverter.GetBytes(offset);
                byte[] lengthBuffer = BitConverter.GetBytes(length);

                // Layout is stream index at bytes 0–1, offset at 2–9 and length at 10–13, in
                // BitConverter's machine byte order. Readers of the index assume that same order.
                Buffer.BlockCopy(streamIndexBuffer, 0, buffer, 0,               2);
                Buffer.BlockCopy(offsetBuffer,      0, buffer, 2,               8);
                Buffer.BlockCopy(lengthBuffer,      0, buffer, 2 + 8,           4);

                this.indexWriter.Write(buffer);
            }
            catch (Exception exc)
            {
                FireErrorEvent(exc.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Sort the files to cache in ascending order so the most recent are open
        /// when cache is created
        /// </summary>

        private void SortFilesToCacheByModifiedDate()
        {
            SortedDictionary<Tuple<DateTime, int>, string> sortByDate =
                new SortedDictionary<Tuple<DateTime, int>, string>();

            foreach (string fileNamePath in FileNamesCached)
            {
                if (!string.IsNullOrEmpty(fileNamePath) && File.Exists(fileNamePath))
                {
                    FileInfo fileinfo = new FileInfo(fileNamePath);
                    // LastWriteTime is the sort key. Files with the same timestamp keep their
                    // order in the list.
                    sortByDate.Add(Tuple.Create(fileinfo.LastWriteTime, sortByDate.Count), fileNamePath);
                }
            }

            // This rewrites the caller's list in place, since FileNamesCached returns the same
            // list object passed to the constructor.
            FileNamesCached.Clear();

            foreach (KeyValuePair<Tuple<DateTime, int>, string> kvpair in sortByDate)
            {
                this.FileNamesCached.Add(kvpair.Value);
            }
        }

        #endregion

        #region Event Firing Methods

        /// <summary>
        /// Fire event telling interested parties that a file was cached.
        /// </summary>

        private void FireFileLoadedEvent(string fileNamePath)
        {
            try
            {
                if (null != FileLoaded)
                    FileLoaded(fileNamePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fire event telling interested parties that the cache of files was
        /// completed.
        /// </summary>

        private void FireAllFilesLoadedEvent(int filesCached)
        {
            try
            {
                if (null != AllFilesLoaded)
                    AllFilesLoaded(filesCached);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Fire event telling interested parties that numbers of records found and
        /// an interval boundary was crossed
        /// </summary>

        private void FireMoreRecordsAddedEvent(long linesInCache)
        {
            try
            {
                if (null != MoreRecordsAdded)
                    MoreRecordsAdded(linesInCache);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fire event telling interested parties that an error occurred
        /// while indexing the cache of files
        /// </summary>

        private void FireErrorEvent(string errorMessage)
        {
            try
            {
                if (null != Error)
                    Error(errorMessage);
            }
            catch 
            {
            }
        }

        #endregion
    }

    /// <summary>
    /// Struct that simply packages some index info that indicates
    /// where a file starts in one of an 'n' number of cached/indexed 
    /// data files; from there, the offset into the file, and the length
    /// of the virtual record delimited by some character/s.
    /// </summary>

    public struct OffsetAndLength 
    {
        private Int16 streamIndex;
        private long offset;
        private int length;

        public Int16   StreamIndex
        { get { return this.streamIndex; } }

        public Int64   Offset
        { get { return this.offset; } }

        public Int32   Length
        { get { return this.length; } }

        /// <summary>
        /// Constructor takes three values designed to be populated
        /// with index information pertaining to a record in a cached data
        /// file; from this we can seek a given offset into a particular file
        /// and read the number of bytes indicated by Length parameter.
        /// </summary>
        /// <param name="streamIndex">
        /// Value indicating which data file stream to use
        /// </param>
        /// <param name="offset">
        /// Offset into the data file stream
        /// </param>
        /// <param name="length">
        /// Length of the record as indicated by invariable key pair
        /// CR/LF, CR or LF
        /// </param>

        public OffsetAndLength(Int16 streamIndex, long offset, int length)
        {
            this.streamIndex = streamIndex;
            this.offset = offset;
            this.length = length;
        }
    }
}
