/*
 * Settings page with two toggles that hand folder guarding and autostart to the main form. A
 * signature-database card holds a URL field and buttons to update from the URL, import a file,
 * open the database folder, and run a self-test. A button leads to the journal. DbText is assigned
 * from outside and drawn as the card's status line. DoLayout and Draw share DbCard and Field, so
 * the drawn card and the placed controls line up.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Настройки — защита, итоговый вердикт, базы сигнатур и обновление.</summary>
public class SetPage : Page {
  public readonly Toggle Guard, Auto;
  /// <summary>Строка состояния базы.</summary>
  public string DbText = "";
  private readonly Btn Upd, Imp, Open, Test, Journal;
  private readonly TextBox url;

  public SetPage(MainForm f) : base(f) {
    Title = "Настройки";
    Sub = "Защита в реальном времени, запуск вместе с Windows и базы сигнатур";
    Guard = Add(new Toggle("\uE7B3", "Слежение за папками", "«Загрузки», «Рабочий стол», «Документы» и автозагрузка: новые файлы проверяются сразу, угрозы из базы уходят в карантин",
      on => F.SetGuard(on)));
    Auto = Add(new Toggle("\uE7E8", "Запуск вместе с Windows", "Brain Shield стартует свёрнутым в трей и сразу включает слежение",
      on => F.SetAutostart(on)));
    url = Input("Адрес списка SHA-256, например https://updates.example/av/sha256.txt");
    // Prefilled from the saved dburl setting. The update button passes the field text as typed.
    url.Text = Settings.Get("dburl", "");
    Upd = Add(new Btn("\uE896", "Обновить по адресу", 0, delegate { F.UpdateDb(url.Text); }));
    Imp = Add(new Btn("\uE8E5", "Из файла…", 1, delegate { F.ImportDb(); }));
    Open = Add(new Btn("\uED25", "Папка баз", 1, delegate {
      Process.Start("explorer.exe", "\"" + Engine.DbDir + "\"");
    }));
    Test = Add(new Btn("\uE73E", "Самопроверка", 1, delegate { F.SelfTest(); }));
    // Switches the form to page index 11. The journal's back button returns to index 10.
    Journal = Add(new Btn("\uE81C", "Журнал событий", 1, delegate { F.ShowPage(11); }));
  }

  /// <summary>
  /// Recomputed from LW on each access. y=306 sits 10 px below the autostart toggle, which ends at
  /// 296.
  /// </summary>
  RectangleF DbCard { get { return new RectangleF(36, 306, LW - 72, 196); } }
  /// <summary>
  /// Inset 22 px inside the card and 76 px down, under the title and status lines.
  /// </summary>
  RectangleF Field { get { RectangleF d = DbCard; return new RectangleF(d.X + 22, d.Y + 76, d.Width - 44, 44); } }

  public override void DoLayout(float w, float h) {
    base.DoLayout(w, h);
    Guard.Bounds = new RectangleF(36, 100, w - 72, 92);
    Auto.Bounds = new RectangleF(36, 204, w - 72, 92);
    RectangleF d = DbCard;
    PlaceInput(url, Field, 40);
    // The button row starts 136 px below the card top: the field ends at 120, plus 16 px.
    float by = d.Y + 136;
    Upd.Place(d.X + 22, by, 42);
    Imp.Place(Upd.Bounds.Right + 10, by, 42);
    Open.Place(Imp.Bounds.Right + 10, by, 42);
    Test.Place(Open.Bounds.Right + 10, by, 42);
    Journal.Place(36, d.Bottom + 18, 42);
  }

  protected override void Draw(Graphics g) {
    base.Draw(g);
    RectangleF d = DbCard;
    Th.Fill(g, d, 18, Th.Card); Th.Stroke(g, d, 18, Th.Line, 1);
    Th.IconCircle(g, new RectangleF(d.X + 22, d.Y + 20, 42, 42), "\uEE94", Th.Green, Th.Cyan);
    Th.Str(g, "Базы сигнатур", Th.B(15.5f), Th.Text, new RectangleF(d.X + 78, d.Y + 20, d.Width - 100, 22), Th.L);
    Th.Str(g, DbText, Th.F(12.5f), Th.Sub, new RectangleF(d.X + 78, d.Y + 44, d.Width - 100, 18), Th.L | Th.E);
    DrawField(g, Field, url, "\uE774");
    // The note starts 76 px below the card, clearing the journal button placed 18 px below with a
    // height of 42.
    Th.Str(g, "Brain Shield работает вместе с Защитником Windows и не заменяет его: Защитник перехватывает запуск вирусов, а Brain Shield проверяет файлы, следит за папками, чистит и ускоряет систему. Держите Защитник включённым.",
      Th.F(12.5f), Th.Sub, new RectangleF(36, d.Bottom + 76, LW - 72, 60), Th.L | Th.W);
  }
}
