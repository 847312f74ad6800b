/*
 * Names three kinds of tag parser task as enum values.
 */
namespace Ellemex.FileScannerLib
{
  public enum TagParserTaskType
  {
    FolderTagParser,
    
    TagUpgrade,

    UserTagParser,
  }
}
