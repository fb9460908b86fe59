/*
 * One undo-stack entry: a description plus paired Undo and Redo actions.
 */
namespace Dratetra.Core.Abstractions
{
    /// <summary>可撤销操作：撤销栈中的一项。</summary>
    public interface IUndoableOperation
    {
        string Description { get; }

        void Undo();

        void Redo();
    }
}
