/*
 * Groups a project's crop rectangles by AmtId, then copies a person's Id onto every crop rectangle
 * that shares that person's AmtId. Build it once per project, then call the mapping method for
 * each person.
 */
using System.Collections.Generic;
using FTM.Sync.Data;

namespace FTM.Sync.Manager
{
    internal class SyncCropRectMappingManager
    {
        /// <summary>
        /// Each list keeps the crop rectangles in project order.
        /// </summary>
        private Dictionary<string, List<CropRect>> _personAmtIdCropRectLookup;

        public SyncCropRectMappingManager(Project project)
        {
            _personAmtIdCropRectLookup = new Dictionary<string, List<CropRect>>();
            foreach (CropRect cropRect in project.CropRects)
            {
                if (_personAmtIdCropRectLookup.ContainsKey(cropRect.AmtId))
                {
                    _personAmtIdCropRectLookup[cropRect.AmtId].Add(cropRect);
                }
                else
                {
                    _personAmtIdCropRectLookup.Add(cropRect.AmtId, new List<CropRect>() { cropRect });
                }
            }
        }

        public void MapPersonFieldsToCropFields(Person person)
        {
            // People without an Id are skipped, so their crop rectangles keep their current
            // values.
            if (string.IsNullOrEmpty(person.Id))
            {
                return;
            }

            if (_personAmtIdCropRectLookup.ContainsKey(person.AmtId))
            {
                foreach (CropRect cropRect in _personAmtIdCropRectLookup[person.AmtId])
                {
                    // A later person with the same AmtId overwrites these values.
                    cropRect.Id = cropRect.ClientId = person.Id;
                }
            }
        }
    }
}
