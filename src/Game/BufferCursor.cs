namespace FE3HAccess.Game;

/// <summary>Where the player stands on an informative ladder — a heading pressed down onto the items beneath
/// it, pressed past the last for the cue, <see cref="BufferKey.Up"/> stepping back toward the heading the
/// same way. Stepping to the next or previous buffer reads that buffer whole. A different panel starts the
/// ladder over.</summary>
internal sealed class BufferCursor
{
    private string _key;

    private int _buffer = -1;           // -1: no rung heard for the panel yet
    private int _item = -1;             // -1: the heading rung

    internal void Reset()
    {
        _key = null;
        _buffer = -1;
        _item = -1;
    }

    /// <summary>One step on the ladder: to the next or previous buffer, down to the next item, or back up
    /// toward the heading. Stepping past either end is Edge. The caller speaks the answer's text.</summary>
    internal BufferAnswer Press(Panel panel, BufferKey key)
    {
        if (panel == null || panel.Buffers.Count == 0)
            return BufferAnswer.AtEdge;

        // A different panel key means a different pane or row, so any remembered rung would point
        // at the wrong buffer.
        if (panel.Key != _key)
        {
            _key = panel.Key;
            _buffer = -1;
            _item = -1;
        }

        int buffers = panel.Buffers.Count;
        // The same key can come back with fewer buffers, so the index is clamped rather than left
        // out of range.
        if (_buffer >= buffers)
            _buffer = buffers - 1;

        if (key is BufferKey.Next or BufferKey.Prev)
        {
            // From cold, Next opens on the first buffer and Previous on the last; the buffer is read
            // heading and items together.
            int next = _buffer < 0 ? key == BufferKey.Next ? 0 : buffers - 1
                                   : _buffer + (key == BufferKey.Next ? 1 : -1);
            if (next < 0 || next >= buffers)
                return BufferAnswer.AtEdge;

            _buffer = next;
            // A freshly read buffer puts the cursor at its heading, so the next Down gives the
            // first item.
            _item = -1;
            var heard = panel.Buffers[next];
            return new BufferAnswer(MenuView.Join([heard.Heading, .. heard.Items]), false);
        }

        if (key == BufferKey.Down)
        {
            // Heading → first item → ... → last item, then the cue.
            if (_buffer < 0)
                _buffer = 0;

            var current = panel.Buffers[_buffer];
            // The item list can shrink under the same key, so clamping keeps Down from skipping or
            // indexing past the end.
            if (_item >= current.Items.Count)
                _item = current.Items.Count - 1;

            // At the last item, Down answers Edge and stays put, so repeated presses keep giving
            // the cue.
            if (_item + 1 >= current.Items.Count)
                return BufferAnswer.AtEdge;

            _item++;
            return new BufferAnswer(current.Items[_item], false);
        }

        // Last item → ... → first item → heading, then the cue; from cold the first buffer's heading.
        if (_buffer < 0)
        {
            _buffer = 0;
            _item = -1;
            return new BufferAnswer(panel.Buffers[0].Heading, false);
        }

        var buffer = panel.Buffers[_buffer];
        // Clamping to Count means the decrement below lands on the last item that is still there.
        if (_item >= buffer.Items.Count)
            _item = buffer.Items.Count;

        // At the heading there is nothing above, so Up answers Edge without moving.
        if (_item < 0)
            return BufferAnswer.AtEdge;

        _item--;
        return new BufferAnswer(_item < 0 ? buffer.Heading : buffer.Items[_item], false);
    }
}
