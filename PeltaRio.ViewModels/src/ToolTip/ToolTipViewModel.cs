/*
 * Backs a tooltip that shows the user's display name, sync flags, a status line and ten photo
 * slots. All the slots live in one array, which Init, UploadMostRecentUploads and ClearPhotos
 * overwrite in full. Each of those ends with RaisePhotosChanged so the Image0 to Image9 bindings
 * read the array again. Init must run first: until then every slot is null and UserFullName cannot
 * read settings.
 */
using System;
using System.Collections.Generic;
using PeltaRio.Core.Models;
using PeltaRio.Core.Storage;

namespace PeltaRio.ViewModels.ToolTip
{
    public class ToolTipViewModel : ViewModelBase
    {
        public IRepository _repository;
        public ISettings _settings;
        /// <summary>
        /// Relative URI placed in every slot that has no upload.
        /// </summary>
        private const string DEFAULT_PIX_URI = "/UserInterface;Component/Images/tooltip/PhotoPlaceholder.png";


        /// <summary>
        /// The length of ten sets how many uploads are requested and must stay in step with the
        /// Image0 to Image9 properties.
        /// </summary>
        Uri[] _uris = new Uri[10];

        public void Init(IRepository repo, ISettings settings)
        {
            _repository = repo;
            _settings = settings;

            for (var i = 0; i < _uris.Length; i++)
                _uris[i] = new Uri(DEFAULT_PIX_URI, UriKind.Relative);
        }

        private string _currentStatus;
        private bool _isSyncIdle = true;

        public string CurrentStatus
        {
            get { return _currentStatus; }
            set { Set(ref _currentStatus, value); }
        }


        public string UserFullName
        {
            get
            {
                // Uses FullName and falls back to UserName when FullName is null or empty. For
                // example, FullName "" with UserName "u1" gives "u1".
                if (!string.IsNullOrEmpty(_settings.FullName))
                {
                    return _settings.FullName;
                }
                return _settings.UserName;
            }
        }

        private bool _isSyncActivate;
        private Uri _userIcon = new Uri("pack://application:,,,/UserInterface;Component/Images/preferences/usericon.png");

        /// <summary>
        /// Fills the slots with the ten most recent uploads, newest first; slots left over keep the
        /// placeholder.
        /// </summary>
        public async void UploadMostRecentUploads()
        {
            // A null result is treated as an empty list, so every slot falls back to the
            // placeholder. For example, three files fill slots 0 to 2 and slots 3 to 9 get the
            // placeholder.
            var files = await _repository.GetMostRecentUploads(_uris.Length) ?? new List<UploadrFile>();

            for (var i = 0; i < _uris.Length; i++)
                _uris[i] = i < files.Count ? new Uri(files[i].FullPath) : new Uri(DEFAULT_PIX_URI, UriKind.Relative);

            RaisePhotosChanged();
        }

        public bool IsSyncIdle
        {
            get
            {
                return _isSyncIdle;
            }
            set
            {
                Set(ref _isSyncIdle, value);
            }
        }

        public bool IsSyncActivate
        {
            get
            {
                return _isSyncActivate;
            }
            set
            {
                Set(ref _isSyncActivate, value);
            }
        }

        public Uri UserIcon
        {
            get
            {
                return _userIcon;
            }
            set
            {
                Set(ref _userIcon, value);
            }
        }

        /// <summary>
        /// These are fixed-index reads of _uris with no setters, so only RaisePhotosChanged tells
        /// the view that their values changed.
        /// </summary>
        public Uri Image0 { get { return _uris[0]; } }
        public Uri Image1 { get { return _uris[1]; } }
        public Uri Image2 { get { return _uris[2]; } }
        public Uri Image3 { get { return _uris[3]; } }
        public Uri Image4 { get { return _uris[4]; } }
        public Uri Image5 { get { return _uris[5]; } }
        public Uri Image6 { get { return _uris[6]; } }
        public Uri Image7 { get { return _uris[7]; } }
        public Uri Image8 { get { return _uris[8]; } }
        public Uri Image9 { get { return _uris[9]; } }

        /// <summary>
        /// Replacing array entries raises no notification on its own, so each slot property is
        /// raised explicitly. Any new slot needs its own raise in RaisePhotosChanged.
        /// </summary>
        public void ClearPhotos()
        {
            for (var i = 0; i < _uris.Length; i++)
                _uris[i] = new Uri(DEFAULT_PIX_URI, UriKind.Relative);

            RaisePhotosChanged();
            // Clearing also resets the status line to a single dash.
            CurrentStatus = "-";
        }

        private void RaisePhotosChanged()
        {
            RaisePropertyChanged(() => Image0);
            RaisePropertyChanged(() => Image1);
            RaisePropertyChanged(() => Image2);
            RaisePropertyChanged(() => Image3);
            RaisePropertyChanged(() => Image4);
            RaisePropertyChanged(() => Image5);
            RaisePropertyChanged(() => Image6);
            RaisePropertyChanged(() => Image7);
            RaisePropertyChanged(() => Image8);
            RaisePropertyChanged(() => Image9);
        }
    }
}
