using System.Collections.Generic;
using System.Linq;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// A tag of files: a folder's name, an album's name or a keyword of the file's metadata.
    /// </summary>
    public class Tag : Entity
    {
        public long PKTag { get; set; }

        public string Name { get; set; }

        public TagKind Kind { get; set; }

        /// <summary>
        /// Replaces the file's metadata tags with these.
        /// </summary>
        public static void UpdateOneFileTag(MediaLibrary mediaLibrary, File file, IEnumerable<string> tags)
        {
            var entities = mediaLibrary.Entities;
            var userTags = entities.Tag.Where(tag => tag.Kind == TagKind.User).Select(tag => tag.PKTag).ToList();
            foreach (var link in entities.TagFile.Where(item => item.FKFile == file.PKFile && userTags.Contains(item.FKTag)))
            {
                entities.DeleteObject(link);
            }
            foreach (var tag in tags ?? new string[0])
            {
                mediaLibrary.LinkTag(file, tag, TagKind.User);
            }
            mediaLibrary.DeleteUnusedTags();
        }
    }
}
