/*
 * Holds one file's upload metadata with change notification from BindableBase, so UI fields can
 * bind to it. It also converts the stored values into the forms the upload request needs: the
 * privacy enum becomes a lowercase status word, the comma-separated tags become a list, and the
 * category name becomes its id. FilePath is fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace ServicesClassLibrary
{
    public class YouTubeVideoInfo : BindableBase
    {
        public readonly string FilePath;

        private string title = "";
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        private string description = "#CreatedwithIxreRel \r\n";
        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public enum PrivacyType { Private, Public, Unlisted }
        private PrivacyType privacy = PrivacyType.Public;
        public PrivacyType Privacy
        {
            get => privacy;
            set => SetProperty(ref privacy, value);
        }

        /// <summary>
        /// Indexes PrivacyList by the enum's int value, so the order of the enum and the list must
        /// match. For example, Unlisted is 2, which gives "unlisted".
        /// </summary>
        public string PrivacyName
        {
            get
            {
                return PrivacyList[(int)Privacy];
            }
        }

        private string tags = "IxreRel";
        public string Tags
        {
            get => tags;
            set => SetProperty(ref tags, value);
        }

        /// <summary>
        /// Splits on commas without trimming, so "a, b" gives "a" and " b", and an empty string
        /// gives one empty tag. Each read builds a new list.
        /// </summary>
        public List<string> TagsList
        {
            get => new List<string>(Tags.Split(','));
        }

        private string categoryName = "People & Blogs";
        public string CategoryName
        {
            get => categoryName;
            set => SetProperty(ref categoryName, value);
        }

        /// <summary>
        /// CategoryName must be one of the dictionary's keys, or the lookup throws
        /// KeyNotFoundException. The default "People &amp; Blogs" gives "22".
        /// </summary>
        public string CategoryId
        {
            get => CategoriesDictionary[CategoryName];
        }

        /// <summary>
        /// Maps display names to the category id sent in the video snippet.
        /// </summary>
        public static Dictionary<string, string> CategoriesDictionary = new Dictionary<string, string>()
        {
            {"Film & Animation",        "1"},
            {"Autos & Vehicles",        "2"},
            {"Music",                  "10"},
            {"Pets & Animals",         "15"},
            {"Sports",                 "17"},
            {"Travel & Events",        "19"},
            {"Gaming",                 "20"},
            {"People & Blogs",         "22"},
            {"Comedy",                 "23"},
            {"Entertainment",          "24"},
            {"News & Politics",        "25"},
            {"Howto & Style",          "26"},
            {"Education",              "27"},
            {"Science & Technology",   "28"},
            {"Nonprofits & Activism",  "29"}
        };

        public static List<string> PrivacyList = new List<string>() {
            "private", "public", "unlisted"
        };

        public YouTubeVideoInfo(string filePath)
        {
            FilePath = filePath;
        }
    }

    /// <summary>
    /// Travels as its int value under the "Status" key, so the order of these members is part of
    /// the message format.
    /// </summary>
    public enum YouTubeUploadStatus { Prepare, Uploading, Success, Fail, Cancel }
}
