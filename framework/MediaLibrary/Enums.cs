using System;

namespace Ellemex.Framework.MediaLibrary
{
    // Names that older code uses for the same kind or state are aliases of one value.
    public enum MediaKind
    {
        None = 0,
        Undefined = 0,
        Audio = 1,
        Music = 1,
        Video = 2,
        Image = 3,
        Pictures = 3,
        Photo = 3,
    }

    public enum ThumbnailState
    {
        // no thumbnail yet: the thumbnail extraction takes the file
        NoThumbnail = 0,
        None = 0,
        Unavailable = 0,
        Undefined = 0,

        // the thumbnail provider holds the thumbnails
        Available = 1,
        Created = 1,
        AvailableLocalFile = 1,

        Unknown,
        NoFileExtension,
        BestMatchTooSmall,
        FailedToCreateThumbnail,
        Failed = FailedToCreateThumbnail,
        FileContained,
        CoverArtRequested,
        GracenoteCoverArtMissing,
        GracenoteCoverArtAvailable,
        GmdsUnavailable,
        TextRenderingFailed,
        TextRenderingSucceeded,
        TextRenderingFinished,
        SchedulePriority,
        ScannedInternet,
    }

    public enum FileErrorState
    {
        None = 0,
    }

    public enum SourceUpdatedOptions
    {
        None,
    }

    [Flags]
    public enum SupportedFeatures
    {
        None = 0,

        // file and folder names are stored unescaped instead of as they appear in the uri
        PlainNames = 1,
    }

    public enum TagKind
    {
        Folder,
        Album,
        User,
    }

    public static class RefColumnType
    {
        public const int File = 0;

        // the rows of the files that got user tags (TagParserTaskType.UserTagParser)
        public const int UserTags = 2;
    }
}
