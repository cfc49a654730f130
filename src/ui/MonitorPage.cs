/*
 * Live system monitor: four gauges for CPU, memory, Windows-drive usage and download rate, a list
 * of the most memory-hungry processes, and a drive list. Tick is called from outside and advances
 * the gauge animation on every call. Every 30th call samples values, and every 90th also reloads
 * processes on a pool thread. The system line and drives are loaded once, on the first show. The
 * selected process name can be force-closed after confirmation, and critical names are refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>Монитор — процессор, память, диск и сеть, процессы и диски.</summary>
public class MonitorPage : Page {
  readonly Gauge GCpu = new Gauge("\uE950", "процессор", Th.Cyan, Th.Violet);
  readonly Gauge GRam = new Gauge("\uE964", "память", Th.Violet, Th.Pink);
  readonly Gauge GDisk = new Gauge("\uEDA2", "диск", Th.Green, Th.Cyan);
  readonly Gauge GNet = new Gauge("\uE839", "сеть, Мбит/с", Th.Gold, Th.Orange);
  readonly ListW Procs = new ListW { RowH = 54, Gap = 6, PathSub = false };
  readonly ListW Disks = new ListW { RowH = 64, Gap = 6, PathSub = false };
  readonly Btn Kill;
  /// <summary>
  /// Running scale for the network gauge in Mbit/s. It never drops below 10.
  /// </summary>
  double netMax = 10;
  int tick;
  bool infoLoaded;

  /// <summary>
  /// Builds a new array on each access. The order sets the gauge columns in DoLayout.
  /// </summary>
  Gauge[] All { get { return new Gauge[] { GCpu, GRam, GDisk, GNet }; } }

  public MonitorPage(MainForm f) : base(f) {
    Title = "Монитор";
    Sub = "Загружаю сведения о системе…";
    foreach (var g in All) Add(g);
    Add(Procs); Add(Disks);
    Kill = Add(new Btn("\uE711", "Завершить", 3, delegate { KillSel(); }));
    Procs.EmptyTitle = "Загружаю…"; Procs.EmptyGlyph = "\uE950";
    Disks.EmptyTitle = "Загружаю…"; Disks.EmptyGlyph = "\uEDA2";
    Procs.OnOpen = delegate { KillSel(); };
  }

  /// <summary>
  /// Repeats the process-column width from DoLayout, using LW, so the headings in Draw line up with
  /// the lists.
  /// </summary>
  float LeftW { get { return (LW - 72 - 16) * 0.58f; } }

  public override void DoLayout(float w, float h) {
    base.DoLayout(w, h);
    // Four gauges share the width minus 72 px of margins and three 16 px gaps. For example, w=1000
    // gives gw=220.
    float gw = (w - 72 - 48) / 4f;
    for (int i = 0; i < 4; i++) All[i].Bounds = new RectangleF(36 + i * (gw + 16f), 96, gw, 206);
    // Processes take 58% of the width left after margins and the 16 px gap, and drives take the
    // rest.
    float lw = (w - 72 - 16) * 0.58f;
    float top = 360;
    // Right-aligns the Kill button with the edge of the process column.
    Kill.Place(36 + lw - Kill.Width(36), 316, 36);
    Procs.Bounds = new RectangleF(36, top, lw, h - top - 24);
    Disks.Bounds = new RectangleF(36 + lw + 16, top, w - 72 - lw - 16, h - top - 24);
    Procs.Clamp(); Disks.Clamp();
  }

  protected override void Draw(Graphics g) {
    base.Draw(g);
    float lw = LeftW;
    Th.Str(g, "ПРОЦЕССЫ — БОЛЬШЕ ВСЕГО ПАМЯТИ", Th.B(12), Th.Cyan, new RectangleF(38, 326, lw - 140, 18), Th.L);
    Th.Str(g, "ДИСКИ", Th.B(12), Th.Cyan, new RectangleF(36 + lw + 18, 326, 200, 18), Th.L);
  }

  public override void OnShow() {
    Sample(true);
    // The flag is set before the load starts, so later shows never queue it again.
    if (infoLoaded) return;
    infoLoaded = true;
    Bg(delegate {
      string sys = Mon.SystemLine();
      List<Row> disks = Mon.Disks();
      Ui(delegate {
        Sub = sys;
        Disks.Set(disks);
        Disks.EmptyTitle = "Дисков не найдено";
        Invalidate();
      });
    });
  }

  public void Tick() {
    foreach (var g in All) if (g.Step()) InvalidateW(g);
    // tick is incremented before the test, so calls 30 and 60 sample gauges only and call 90 also
    // reloads processes.
    if (++tick % 30 == 0) Sample(tick % 90 == 0);
  }

  void Sample(bool procs) {
    float cpu = Mon.Cpu();
    GCpu.Push(cpu);
    GCpu.Value = Math.Round(cpu * 100) + "%";
    GCpu.Sub = "в среднем " + Math.Round(GCpu.Hist.Average() * 100) + "% за минуту";

    ulong total, free;
    Mon.Mem(out total, out free);
    // Used share is 1 − free/total, and zero total gives 0 instead of dividing by zero. For
    // example, 16 GB total with 4 GB free gives 75%.
    float ram = total == 0 ? 0 : 1 - (float)free / total;
    GRam.Push(ram);
    GRam.Value = Math.Round(ram * 100) + "%";
    GRam.Sub = Sys.Size((long)(total - free)) + " из " + Sys.Size((long)total);

    try {
      // Measures the drive that holds the Windows folder. Any exception, such as an empty path or
      // a drive that isn't ready, skips the disk update.
      var di = new DriveInfo(Path.GetPathRoot(Sys.Win));
      float disk = 1 - (float)di.TotalFreeSpace / di.TotalSize;
      GDisk.Push(disk);
      GDisk.Value = Math.Round(disk * 100) + "%";
      GDisk.Sub = "свободно " + Sys.Size(di.TotalFreeSpace);
      GDisk.Label = "диск " + di.Name.TrimEnd('\\');
    } catch { }

    double din, dout;
    Mon.Net(out din, out dout);
    // The scale decays 0.5% per sample but never falls below 10 or the current rate, so the pushed
    // fraction stays at most 1. For example, a scale of 40 with din 5 becomes 39.8.
    netMax = Math.Max(netMax * 0.995, Math.Max(10, din));
    GNet.Push((float)(din / netMax));
    GNet.Value = din < 10 ? din.ToString("0.0", Th.Ru) : din.ToString("0", Th.Ru);
    GNet.Sub = "↓ " + din.ToString("0.0", Th.Ru) + "   ↑ " + dout.ToString("0.0", Th.Ru) + " Мбит/с";
    foreach (var g in All) InvalidateW(g);

    if (procs) ThreadPool.QueueUserWorkItem(delegate {
      var list = Mon.Processes(16);
      Ui(delegate {
        // Selection is remembered by Tag name and scroll is saved, so a refresh keeps the user's
        // place. Names that vanished are simply not reselected.
        var chosen = Procs.Selected().Select(r => (string)r.Tag).ToList();
        float scroll = Procs.Scroll;
        Procs.Set(list);
        Procs.Scroll = scroll; Procs.Clamp();
        foreach (var r in Procs.Rows) if (chosen.Contains((string)r.Tag)) Procs.Sel.Add(r);
        Procs.Redraw();
      });
    });
  }

  void KillSel() {
    List<Row> sel = Procs.Selected();
    if (sel.Count == 0) { Dialog.Info(F, "Выберите процесс", "Щёлкните строку в списке процессов."); return; }
    // Only the first selected row is acted on.
    string name = (string)sel[0].Tag;
    if (Mon.IsCritical(name)) {
      Dialog.Warn(F, "Это системный процесс", "«" + name + "» нужен Windows — его завершение может вызвать сбой.");
      return;
    }
    if (!Dialog.Ask(F, "Завершить «" + name + "»?", "Все процессы с этим именем будут закрыты принудительно. Несохранённые данные в этой программе пропадут.", "Завершить", "Отмена", 3)) return;
    int done = 0, failed = 0;
    // Kills every process with that name and counts failures. Each Process object is disposed
    // either way.
    foreach (var p in Process.GetProcessesByName(name)) try { p.Kill(); done++; } catch { failed++; } finally { p.Dispose(); }
    Log.Write("Монитор: завершено «" + name + "» (процессов: " + done + ")");
    if (failed > 0) Dialog.Warn(F, "Закрыты не все", "Закрыто: " + done + ", не удалось: " + failed + " — нужны права администратора.");
    // Resamples at once so the list drops the killed processes.
    Sample(true);
  }
}
