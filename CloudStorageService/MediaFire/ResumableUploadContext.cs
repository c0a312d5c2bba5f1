/*
 * Tracks a resumable upload split into fixed-length units, using one bit per unit where a set bit
 * marks a finished unit. The constructor picks the first unfinished unit and counts finished ones;
 * after each unit is sent, NextUnitId marks it and moves on to the next gap. CurrentTotalLength
 * and FinishedTotalLength turn unit positions into byte lengths.
 */
using System.Collections;

namespace CloudStorageService.MediaFire
{
    // For resumble upload
    internal class ResumableUploadContext
    {
        public ResumableUploadContext(string uploadUrl, string fileName, string fileHash, long resumableLength, long unitCount, int[] bitmap)
        {
            _uploadUrl = uploadUrl;
            _uploadFileName = fileName;
            _uploadFileHash = fileHash;
            _resumableLength = resumableLength;
            _unitCount = unitCount;

            // Initialize
            _currentUnitId = _unitCount;
            // BitArray(int[]) takes 32 bits per int, lowest bit first, so bitmap {5} with
            // unitCount 3 sets units 0 and 2, and the loops below give current unit 1 and finished
            // count 2; bitmap must hold at least unitCount bits.
            _uploadBitMap = new BitArray(bitmap);

            for (int i = 0; i < unitCount; i++)
            {
                if (!_uploadBitMap[i])
                {
                    _currentUnitId = i;
                    break;
                }
            }

            _finishedCount = 0;
            for (int i = 0; i < unitCount; i++)
            {
                if (_uploadBitMap[i])
                {
                    _finishedCount++;
                }
            }
        }

        #region Properties
        internal string UploadURL
        {
            get { return _uploadUrl; }
        }

        internal string UploadFileName
        {
            get { return _uploadFileName; }
        }

        internal string UploadFileHash
        {
            get { return _uploadFileHash; }
        }

        internal long ResumableLength
        {
            get { return _resumableLength; }
        }

        internal long UnitCount
        {
            get { return _unitCount; }
        }

        internal long CurrentTotalLength
        {
            // Start offset of the current unit, e.g. unit 3 with a resumable length of 1048576
            // gives 3145728.
            get { return _currentUnitId * _resumableLength; }
        }

        internal long FinishedTotalLength
        {
            get { return _finishedCount * _resumableLength; }
        }

        internal long CurrentUnitId
        {
            get { return _currentUnitId; }
        }

        internal void NextUnitId()
        {
            _uploadBitMap.Set((int)_currentUnitId, true);
            // Rescans from unit 0 rather than from the current unit, so any earlier gap is found
            // first; unitCount means no unit is left.
            _currentUnitId = _unitCount;
            for (int i = 0; i < _unitCount; i++)
            {
                if (!_uploadBitMap[i])
                {
                    _currentUnitId = i;
                    break;
                }
            }
            if (_currentUnitId != _unitCount)
            {
                _finishedCount++;
            }
        }
        #endregion

        #region fields
        private readonly string _uploadUrl;
        private readonly string _uploadFileName;
        private readonly string _uploadFileHash;
        private readonly long _resumableLength;
        private readonly long _unitCount;
        private long _finishedCount;
        private BitArray _uploadBitMap;
        private long _currentUnitId;
        #endregion
    }
}
