/*
 * Lists journal events, newest first, with buttons to return to settings, reload through the main
 * form, and open the log file in Notepad. Opening a row shows its details, and every show of the
 * page reloads the journal.
 */
using System.Diagnostics;

/// <summary>Журнал — обычная страница, разметка считается в DoLayout.</summary>
public class JournalPage : Page {
  public readonly ListW List = new ListW { RowH = 60, Gap = 6, PathSub = false };
  private readonly Btn Back, RefreshBtn, OpenLog;

  public JournalPage(MainForm f) : base(f) {
    Title = "Журнал";
    Sub = "Что делал Brain Shield — сначала новые события";
    Back = Add(new Btn("\uE7A7", "К настройкам", 1, delegate { F.ShowPage(10); }));
    RefreshBtn = Add(new Btn("\uE72C", "Обновить", 1, delegate { F.RefreshJournal(); }));
    OpenLog = Add(new Btn("\uE8E5", "Открыть файл", 1, delegate {
      // The path is quoted so spaces survive. A launch failure is silently ignored.
      try { Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); } catch { }
    }));
    Add(List);
    List.EmptyTitle = "Журнал пуст"; List.EmptyGlyph = "\uE81C";
    List.OnOpen = delegate(Row r) { F.ShowDetails(r); };
  }

  public override void DoLayout(float w, float h) {
    base.DoLayout(w, h);
    // The three buttons are chained left to right, each starting 10 px after the previous one's
    // right edge.
    Back.Place(36, 108, 42);
    RefreshBtn.Place(Back.Bounds.Right + 10, 108, 42);
    OpenLog.Place(RefreshBtn.Bounds.Right + 10, 108, 42);
    // The list fills the rest of the page below y=168, with 36 px side margins and 24 px at the
    // bottom.
    List.Bounds = new System.Drawing.RectangleF(36, 168, w - 72, h - 168 - 24);
    List.Clamp();
  }

  public override void OnShow() { F.RefreshJournal(); }
}
