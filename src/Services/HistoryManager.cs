/*
 * Keeps a linear undo/redo list of actions with a cursor, capped at 100 entries. The cursor marks
 * the last applied action, and entries after it are dropped when a new action is added. Undo, Redo
 * and JumpToAction move the cursor but call Revert or Apply only when an action's IsCanceled flag
 * disagrees, so an action already canceled elsewhere is not reverted twice. Every change notifies
 * listeners through OnHistoryChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelsaTor.Forms;

namespace PelsaTor.Services
{
    public class HistoryManager
    {
        private List<IAction> _actions = new List<IAction>();
        /// <summary>
        /// -1 means nothing is applied, so CanUndo is false.
        /// </summary>
        private int _currentIndex = -1;
        private int _maxHistorySize = 100;

        public event EventHandler HistoryChanged;
        public event EventHandler NeedSave;
        public event EventHandler<bool> CanUndoChanged;
        public event EventHandler<bool> CanRedoChanged;

        public bool CanUndo => _currentIndex >= 0;
        public bool CanRedo => _currentIndex < _actions.Count - 1;

        public int CurrentIndex => _currentIndex;
        public IReadOnlyList<IAction> Actions => _actions.AsReadOnly();

        public void AddAction(IAction action)
        {
            if (action == null)
            {
                CustomMessageBox.Show($"AddAction: action is null!", "Информация", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // With 5 actions and the cursor at 2, RemoveRange(3, 2) discards entries 3 and 4,
            // which were undone.
            if (_currentIndex < _actions.Count - 1)
            {
                _actions.RemoveRange(_currentIndex + 1, _actions.Count - _currentIndex - 1);
            }

            // AddAction does not call Apply or raise NeedSave, so the caller must already have
            // performed the action.
            _actions.Add(action);
            _currentIndex = _actions.Count - 1;

            // Adding the 101st action drops the oldest and moves the cursor from 100 to 99, so it
            // still points at the new action.
            if (_actions.Count > _maxHistorySize)
            {
                _actions.RemoveAt(0);
                _currentIndex--;
            }

            OnHistoryChanged();
        }

        public void Undo()
        {
            if (!CanUndo)
                return;

            var action = _actions[_currentIndex];
            if (!action.IsCanceled)
            {
                action.IsCanceled = true;
                action.Revert();
            }
            _currentIndex--;

            OnHistoryChanged();
            NeedSave?.Invoke(this, EventArgs.Empty);
        }

        public void Redo()
        {
            if (!CanRedo)
                return;

            // The cursor advances first, so Redo applies the action just after the current one.
            _currentIndex++;
            var action = _actions[_currentIndex];
            if (action.IsCanceled)
            {
                action.IsCanceled = false;
                action.Apply();
            }

            OnHistoryChanged();
            NeedSave?.Invoke(this, EventArgs.Empty);
        }

        public void JumpToAction(int targetIndex)
        {
            if (targetIndex < 0 || targetIndex >= _actions.Count || targetIndex == _currentIndex)
                return;

            if (targetIndex > _currentIndex)
            {
                // Forward jumps apply current+1 through target inclusive. Backward jumps revert
                // current down to target+1, keeping target applied. For example, current 4 and
                // target 1 reverts 4, 3 and 2.
                for (int i = _currentIndex + 1; i <= targetIndex; i++)
                {
                    if (_actions[i].IsCanceled)
                    {
                        _actions[i].IsCanceled = false;
                        _actions[i].Apply();
                    }
                }
            }
            else
            {
                for (int i = _currentIndex; i > targetIndex; i--)
                {
                    if (!_actions[i].IsCanceled)
                    {
                        _actions[i].IsCanceled = true;
                        _actions[i].Revert();
                    }
                }
            }

            // Jumping updates IsCanceled like Undo and Redo, but does not raise NeedSave.
            _currentIndex = targetIndex;
            OnHistoryChanged();
        }

        public void Clear()
        {
            // Actions are discarded without Revert, so the viewer keeps whatever they produced.
            _actions.Clear();
            _currentIndex = -1;
            OnHistoryChanged();
        }

        private void OnHistoryChanged()
        {
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            CanUndoChanged?.Invoke(this, CanUndo);
            CanRedoChanged?.Invoke(this, CanRedo);
        }

        /// <summary>
        /// Cancels without moving the cursor. A later Undo over this entry sees it canceled and
        /// skips Revert.
        /// </summary>
        public void ToggleActionCanceled(int index)
        {
            if (index < 0 || index >= _actions.Count) return;
            var action = _actions[index];
            if (!action.IsCanceled)
            {
                action.Revert();
                action.IsCanceled = true;
                OnHistoryChanged();
                NeedSave?.Invoke(this, EventArgs.Empty);
            }
        }

        public List<IAction> GetActiveActions()
        {
            return _actions.Where(a => !a.IsCanceled).ToList();
        }

        /// <summary>
        /// Re-applies without moving the cursor. A later Redo over this entry sees it active and
        /// skips Apply.
        /// </summary>
        public void ReactivateAction(int index)
        {
            if (index < 0 || index >= _actions.Count) return;
            var action = _actions[index];
            if (action.IsCanceled)
            {
                action.Apply();
                action.IsCanceled = false;
                OnHistoryChanged();
                NeedSave?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
