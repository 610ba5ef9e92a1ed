/*
 * Holds the viewing settings for a contribution history and raises OnChanged from every property
 * setter, so subscribers can re-render when any setting is assigned. The event fires even when the
 * new value equals the old one, and nothing happens if there are no subscribers.
 */
using System;

namespace ElneNia.SoltaRo.WebApp.UI.DataCollection.WebInput.Model
{
    public class ContributionViewOptions
    {
        /// <summary>
        /// Null means no frame is chosen; WorkflowFrameEntryView then applies none of its frame
        /// selection classes.
        /// </summary>
        private int? _frameNumber;
        private bool _showUnsavedChanges;
        private bool _showSystemRefreshFrames = true;
        private bool _groupSystemRefreshFrames = true;

        public event Action OnChanged;

        public int? FrameNumber
        {
            get => _frameNumber;
            set
            {
                _frameNumber = value;
                OnChanged?.Invoke();
            }
        }

        public bool ShowUnsavedChanges
        {
            get => _showUnsavedChanges;
            set
            {
                _showUnsavedChanges = value;
                OnChanged?.Invoke();
            }
        }

        public bool ShowSystemRefreshFrames
        {
            get => _showSystemRefreshFrames;
            set
            {
                _showSystemRefreshFrames = value;
                OnChanged?.Invoke();
            }
        }

        public bool GroupSystemRefreshFrames
        {
            get => _groupSystemRefreshFrames;
            set
            {
                _groupSystemRefreshFrames = value;
                OnChanged?.Invoke();
            }
        }
    }
}
