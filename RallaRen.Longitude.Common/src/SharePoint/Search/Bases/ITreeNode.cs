/*
 * Describes a cloneable tree node that holds child argument nodes and may represent an operation
 * with a priority.
 */
namespace RallaRen.SharePoint.Search.Bases
{
  using System.Collections;

  public interface ITreeNode
  {
    ICollection Arguments { get; }
    void AddArgument(ITreeNode arg);
    void RemoveArgument(ITreeNode arg);
    void InsertArgument(int index, ITreeNode arg);
    ITreeNode Clone();
    bool IsOperation { get; }
    object Operation { get; }
    int ArgsCount { get; }
    int Priority { get; }
  }
}
