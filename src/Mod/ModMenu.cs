/*
 * Drives a keyboard menu in which each handled key press returns a line of text and a sound cue.
 * Press routes keys by _depth: 0 moves across tabs, 1 moves across a settings tab's rows or a
 * controls tab's pages, and 2 walks the section headers and key lines of one page, which Flat lays
 * out. The index fields persist between presses. ControlsTab fetches its pages on every use, so
 * the page indices are clamped where that list may have shrunk. Restoring defaults needs two
 * Enters on the Restore tab within RestoreMs, measured with the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FE3HAccess.Mod
{
  internal sealed record KeyLine(string Keys, string Text);
  internal sealed record KeySection(string Name, IReadOnlyList<KeyLine> Keys);
  /// <summary>
  /// EmptyLine is the answer given in place of entering a page that has no sections.
  /// </summary>
  internal sealed record KeyPage(string Name, IReadOnlyList<KeySection> Sections, string EmptyLine);

  internal abstract record ModTab(string Name);
  internal sealed record SettingsTab(string Name, IReadOnlyList<SettingRow> Rows) : ModTab(Name);
  /// <summary>
  /// Pages is called again on each use rather than stored, so the menu clamps _page wherever the
  /// returned list may be shorter.
  /// </summary>
  internal sealed record ControlsTab(string Name, Func<IReadOnlyList<KeyPage>> Pages) : ModTab(Name);
  internal sealed record RestoreTab(string Name) : ModTab(Name);

  internal sealed class ModMenu
  {
    private readonly IReadOnlyList<ModTab> _tabs;
    private readonly Func<long> _clockMs;

    // Enter twice within this span with the Restore tab landed on puts every value back to its default
    internal const long RestoreMs = 5000;

    /// <summary>
    /// 0 is the tab list, 1 a tab's rows or pages, and 2 the lines of one page; Back steps up one
    /// level and closes the menu from 0.
    /// </summary>
    private int _depth;
    private int _tab;
    private int _row;
    private int _page;
    private int _line;
    /// <summary>
    /// Clock time before which a second Enter on the Restore tab resets the settings; long.MinValue
    /// means disarmed.
    /// </summary>
    private long _restoreUntil;

    internal bool IsOpen { get; private set; }

    public ModMenu(IReadOnlyList<ModTab> tabs, Func<long> clockMs)
    {
      _tabs = tabs;
      _clockMs = clockMs;
      _restoreUntil = long.MinValue;
    }

    /// <summary>
    /// Closes without an answer line and reports whether the menu had been open; it also disarms a
    /// pending restore.
    /// </summary>
    internal bool ForceClose()
    {
      bool was = IsOpen;
      IsOpen = false;
      _restoreUntil = long.MinValue;
      return was;
    }

    internal MenuAnswer Press(MenuKey key)
    {
      if (key == MenuKey.Toggle) return IsOpen ? Close() : Open();
      if (!IsOpen) return default;

      // Reading and then clearing the window means any key other than Toggle, Back included,
      // cancels a pending restore; only Tabs can arm it again.
      long restoreUntil = _restoreUntil;
      _restoreUntil = long.MinValue;

      if (key == MenuKey.Back) return Back();

      switch (_depth)
      {
        case 0:
          return Tabs(key, restoreUntil);
        case 1:
          if (_tabs[_tab] is SettingsTab settings) return Rows(settings, key);
          if (_tabs[_tab] is ControlsTab controls) return Pages(controls, key);
          break;
        case 2:
          if (_tabs[_tab] is ControlsTab keys)
            return Lines(keys.Pages()[Math.Min(_page, keys.Pages().Count - 1)], key);
          break;
      }
      return default;
    }

    private MenuAnswer Open()
    {
      // Only the depth and tab are reset here; _row, _page and _line are reset when their level is
      // entered.
      IsOpen = true;
      _depth = 0;
      _tab = 0;
      _restoreUntil = long.MinValue;
      return new MenuAnswer("Mod menu. " + TabLine(), MenuSound.None);
    }

    private MenuAnswer Close()
    {
      IsOpen = false;
      return new MenuAnswer("Mod menu closed.", MenuSound.None);
    }

    private MenuAnswer Back()
    {
      switch (_depth)
      {
        case 1:
          _depth = 0;
          return new MenuAnswer(TabLine(), MenuSound.None);
        case 2:
          _depth = 1;
          _page = Math.Min(_page, ((ControlsTab)_tabs[_tab]).Pages().Count - 1);
          return new MenuAnswer(PageLine((ControlsTab)_tabs[_tab]), MenuSound.None);
        default:
          return Close();
      }
    }

    private MenuAnswer Tabs(MenuKey key, long restoreUntil)
    {
      switch (key)
      {
        case MenuKey.Up:
        case MenuKey.Down:
          _tab = Wrap(_tab + (key == MenuKey.Down ? 1 : -1), _tabs.Count);
          return new MenuAnswer(TabLine(), MenuSound.Category);

        case MenuKey.Enter:
          switch (_tabs[_tab])
          {
            case SettingsTab settings:
              _depth = 1;
              _row = 0;
              return new MenuAnswer(settings.Name + ". " + RowLine(settings), MenuSound.None);

            case ControlsTab controls:
              _depth = 1;
              _page = 0;
              return new MenuAnswer(controls.Name + ". " + PageLine(controls), MenuSound.None);

            case RestoreTab:
              // Example: Enter at 10000 ms arms the window until 15000; Enter at 12000 restores,
              // while Enter at 16000 only re-arms it until 21000.
              long now = _clockMs();
              if (now < restoreUntil)
              {
                // Sets each row of every settings tab back to its Default.
                foreach (SettingRow row in _tabs.OfType<SettingsTab>().SelectMany(t => t.Rows))
                  row.Set(row.Default);
                return new MenuAnswer("Every setting is back to its default.", MenuSound.None);
              }
              _restoreUntil = now + RestoreMs;
              return new MenuAnswer(
                  "Press Enter again to put every setting back to its default.", MenuSound.None);

            default:
              return default;
          }
      }
      return default;
    }

    private MenuAnswer Rows(SettingsTab t, MenuKey key)
    {
      SettingRow row = t.Rows[_row];
      switch (key)
      {
        case MenuKey.Up:
        case MenuKey.Down:
          _row = Wrap(_row + (key == MenuKey.Down ? 1 : -1), t.Rows.Count);
          return new MenuAnswer(RowLine(t), MenuSound.Item);

        case MenuKey.Left:
        case MenuKey.Right:
          // Moves by the row's Step; Change rejects a result outside Min..Max, so values stop at
          // the ends instead of wrapping.
          return Change(row, row.Get() + (key == MenuKey.Right ? row.Step : -row.Step));

        case MenuKey.Enter:
          // A switch flips between 0 and 1 through Change, so Min and Max still apply; other rows
          // just repeat their line.
          return row.IsSwitch ? Change(row, row.Get() == 0 ? 1 : 0) : new MenuAnswer(RowLine(t), MenuSound.None);
      }
      return default;
    }

    private static MenuAnswer Change(SettingRow row, int value)
    {
      // An out-of-range value leaves the setting unchanged, and the answer is only the edge sound
      // with no text.
      if (value < row.Min || value > row.Max) return new MenuAnswer(null, MenuSound.Edge);
      row.Set(value);
      // Preview runs only for nonzero values, so setting a row to 0 plays nothing.
      if (value != 0) row.Preview?.Invoke();
      return new MenuAnswer(row.Name + ", " + row.Words(value) + ".", MenuSound.None);
    }

    private MenuAnswer Pages(ControlsTab c, MenuKey key)
    {
      switch (key)
      {
        case MenuKey.Up:
        case MenuKey.Down:
          _page = Wrap(_page + (key == MenuKey.Down ? 1 : -1), c.Pages().Count);
          return new MenuAnswer(PageLine(c), MenuSound.Category);

        case MenuKey.Enter:
          _page = Math.Min(_page, c.Pages().Count - 1);
          KeyPage page = c.Pages()[_page];
          if (page.Sections.Count == 0) return new MenuAnswer(page.EmptyLine, MenuSound.None);
          _depth = 2;
          _line = 0;
          return new MenuAnswer(page.Name + ". " + LineText(page), MenuSound.None);
      }
      return default;
    }

    private MenuAnswer Lines(KeyPage page, MenuKey key)
    {
      var lines = Flat(page);
      // _line may point past the end of a page that has since shrunk, so it falls back to the
      // first header.
      if (_line >= lines.Count) _line = 0;

      switch (key)
      {
        case MenuKey.Up:
        case MenuKey.Down:
          _line = Wrap(_line + (key == MenuKey.Down ? 1 : -1), lines.Count);
          // Landing on a section header plays the category sound, and landing on a key line plays
          // the item sound.
          return new MenuAnswer(LineText(page), lines[_line].line < 0 ? MenuSound.Category : MenuSound.Item);

        case MenuKey.Left:
        case MenuKey.Right:
          // Left and Right jump to the header of the previous or next section, wrapping; FindIndex
          // always finds it because Flat adds a header for every section.
          int section = Wrap(lines[_line].section + (key == MenuKey.Right ? 1 : -1), page.Sections.Count);
          _line = lines.FindIndex(l => l.section == section && l.line < 0);
          return new MenuAnswer(LineText(page), MenuSound.Category);

        case MenuKey.Enter:
          return new MenuAnswer(LineText(page), MenuSound.None);
      }
      return default;
    }

    /// <summary>
    /// Example: sections with 2 and 1 keys give (0,-1), (0,0), (0,1), (1,-1), (1,0), where -1 marks
    /// a section header.
    /// </summary>
    private static List<(int section, int line)> Flat(KeyPage page)
    {
      var lines = new List<(int section, int line)>();
      for (var s = 0; s < page.Sections.Count; s++)
      {
        lines.Add((s, -1));
        for (var k = 0; k < page.Sections[s].Keys.Count; k++) lines.Add((s, k));
      }
      return lines;
    }

    private string TabLine()
    {
      var line = $"{_tabs[_tab].Name}, {_tab + 1} of {_tabs.Count}.";
      return _tabs[_tab] is RestoreTab
          ? line + " Press Enter twice to put every setting back to its default."
          : line;
    }
    private string RowLine(SettingsTab t) =>
        $"{t.Rows[_row].Name}, {t.Rows[_row].Words(t.Rows[_row].Get())}. {t.Rows[_row].Description} {_row + 1} of {t.Rows.Count}.";
    private string PageLine(ControlsTab c) => $"{c.Pages()[_page].Name}, {_page + 1} of {c.Pages().Count}.";

    private string LineText(KeyPage page)
    {
      (int section, int line) = Flat(page)[_line];
      KeySection s = page.Sections[section];
      // A header gives its key count, such as "2 keys."; a key line gives its keys, its text and
      // its position within its own section.
      if (line < 0) return $"{s.Name}, {s.Keys.Count} {(s.Keys.Count == 1 ? "key" : "keys")}.";
      KeyLine l = s.Keys[line];
      return $"{l.Keys}: {l.Text} {line + 1} of {s.Keys.Count}.";
    }

    /// <summary>
    /// Modulo that stays non-negative: Wrap(-1, 3) is ((-1 % 3) + 3) % 3 = 2, so Up from the first
    /// item lands on the last.
    /// </summary>
    private static int Wrap(int v, int n) => ((v % n) + n) % n;
  }
}
