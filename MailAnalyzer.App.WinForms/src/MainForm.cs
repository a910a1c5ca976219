/*
 * Lets a user pick or drop .eml files, analyses them as one batch on a worker thread, and shows
 * the outcome in a sortable summary list and in detail tabs for the selected mail. When the
 * optional services are supplied, the same worker step also saves each result to the history
 * store, searches past candidates for saved mails, and evaluates relations for completed searches.
 * The batch items and the three result lists are kept index-aligned by batch position, and each
 * list row carries that position in its Tag. A single busy flag gates analysis, export, sorting
 * and drops so only one long operation runs at a time.
 */
using System.ComponentModel;
using System.Diagnostics;
using MailAnalyzer.Core.Analysis;
using MailAnalyzer.Core.Campaigns;
using MailAnalyzer.Core.Campaigns.Relation;
using MailAnalyzer.Core.Models;
using MailAnalyzer.Core.MailTime;
using MailAnalyzer.Core.Storage;
using MailAnalyzer.App.WinForms.Presentation;
using MailAnalyzer.App.WinForms.Terms;
using MailAnalyzer.Export.Excel;

namespace MailAnalyzer.App.WinForms;

/// <summary>
/// Every control field is null until InitializeComponent runs, so the constructor must call it
/// before any handler is wired or any Render method is used.
/// </summary>
public class MainForm : Form
{
    private readonly MailAnalysisService _analysisService;
    /// <summary>
    /// When null, no history is saved, and the candidate search and relation steps that depend on
    /// saved history are skipped as well.
    /// </summary>
    private readonly AnalysisHistoryRecorder? _historyRecorder;
    /// <summary>
    /// When null, every candidate entry for the batch is null even if history was saved.
    /// </summary>
    private readonly CampaignCandidateFinder? _candidateFinder;
    private readonly CampaignRelationCoordinator? _relationCoordinator;
    /// <summary>
    /// Shared by the summary list rows, the detail view and the Excel exporter, so all three use
    /// the same received time.
    /// </summary>
    private readonly MailTimestampResolver _timestampResolver;
    private readonly MailLogExcelExporter _excelExporter;
    private readonly NewWorkbookFactory _newWorkbookFactory = new();
    /// <summary>
    /// Set and cleared only through SetBusy, and checked at the top of every user-triggered entry
    /// point.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Optional; when null, MainForm_Shown returns at once and no update check runs.
    /// </summary>
    private readonly UpdateNoticeCoordinator? _updateNoticeCoordinator;
    private readonly IUpdateLinkOpener _updateLinkOpener;
    /// <summary>
    /// Falls back to a viewer built from the application base directory when the caller passes
    /// none.
    /// </summary>
    private readonly ITermsViewerOpener _termsViewerOpener;

    private IContainer? components = null;
    private TableLayoutPanel tlpRoot;
    private TableLayoutPanel tlpHeader;
    private AdBannerControl adBanner;
    private Label lblTitle;
    private Label lblDropHint;
    private FlowLayoutPanel flpActions;
    private Button btnSelectFile;
    private Button btnExportExcel;
    private Button btnTerms;
    private Label lblAnalyzing;
    private Label lblDisclaimer;
    private Label lblBatchSummary;
    private ListView lvResults;
    private ColumnHeader colBatchStatus;
    private ColumnHeader colBatchAttention;
    private ColumnHeader colBatchDate;
    private ColumnHeader colBatchTo;
    private ColumnHeader colBatchDisplayName;
    private ColumnHeader colBatchFrom;
    private ColumnHeader colBatchSubject;
    private Label lblStatus;
    private Label lblAttention;
    private Label lblAttentionNote;
    private TabControl tabResults;
    private TabPage tabPageMailInfo;
    private TabPage tabPageFindings;
    private TabPage tabPageWarnings;
    private ListView lvMailInfo;
    private ColumnHeader colInfoLabel;
    private ColumnHeader colInfoValue;
    private ListView lvFindings;
    private ColumnHeader colFindingIcon;
    private ColumnHeader colFindingTitle;
    private ColumnHeader colFindingDescription;
    private ColumnHeader colFindingEvidence;
    private ListBox lstWarnings;
    private TabPage tabPageCandidates;
    private TextBox txtCandidates;

    /// <summary>
    /// 一括解析一覧(見え方と列ごとの並べ替え)を握るモデル。一覧の行・色・列ヘッダーの
    /// 見え方の元はこのモデルが返す値だけにする。
    /// </summary>
    private readonly AnalysisResultListView _resultList = new();

    /// <summary>
    /// 一覧の列ヘッダーの元の文言。並べ替え表示で「列名 ▲/▼」を足しても、表示の切り替えの
    /// たびに本来の列名へ戻せるよう、起動時に一度だけ控えておく。
    /// </summary>
    private string[] _resultListBaseHeaders = Array.Empty<string>();

    /// <summary>
    /// Whole-batch items in their original order. Excel export and every detail lookup use
    /// positions in this list, not display rows.
    /// </summary>
    private IReadOnlyList<BatchAnalysisItem> _currentBatchItems = Array.Empty<BatchAnalysisItem>();
    /// <summary>
    /// Entry i is meant to match batch item i. RenderCandidates treats a position past the end as
    /// "not run".
    /// </summary>
    private IReadOnlyList<AnalysisHistoryRecordResult> _currentHistoryItems = Array.Empty<AnalysisHistoryRecordResult>();
    /// <summary>
    /// Built by projecting the history items, so entry i matches history entry i. It is null where
    /// the mail was not saved or no finder exists.
    /// </summary>
    private IReadOnlyList<CampaignCandidateSearchResult> _currentCandidateResults = Array.Empty<CampaignCandidateSearchResult>();
    /// <summary>
    /// Projected from the candidate list, so it has the same length and order. It is null where the
    /// search did not complete.
    /// </summary>
    private IReadOnlyList<CampaignRelationBatch> _currentRelationResults = Array.Empty<CampaignRelationBatch>();
    /// <summary>
    /// Cancelled once, when the form starts closing. The same token is passed to the update check.
    /// </summary>
    private readonly CancellationTokenSource _updateCheckCancellation = new();

    /// <summary>
    /// Only analysisService is required. Each other argument may be omitted, and the matching
    /// feature is skipped or gets a default.
    /// </summary>
    public MainForm(MailAnalysisService analysisService, AnalysisHistoryRecorder? historyRecorder = null, CampaignCandidateFinder? candidateFinder = null, CampaignRelationCoordinator? relationCoordinator = null, MailTimestampResolver? timestampResolver = null, StartupOptions? startupOptions = null, UpdateNoticeCoordinator? updateNoticeCoordinator = null, IUpdateLinkOpener? updateLinkOpener = null, ITermsViewerOpener? termsViewerOpener = null)
    {
        _updateNoticeCoordinator = updateNoticeCoordinator;
        _updateLinkOpener = updateLinkOpener;
        _termsViewerOpener = termsViewerOpener ?? new TermsViewerOpener(TermsViewerCatalog.Build(AppContext.BaseDirectory, null));
        _analysisService = analysisService;
        _historyRecorder = historyRecorder;
        _candidateFinder = candidateFinder;
        _relationCoordinator = relationCoordinator;
        // The exporter gets the same resolver, so received times in the list and in Excel come
        // from one rule.
        _timestampResolver = timestampResolver ?? MailTimestampResolver.DateHeaderOnly;
        // Built here rather than injected, so its resolver is always the one chosen on the line
        // above.
        _excelExporter = new MailLogExcelExporter(_timestampResolver);
        InitializeComponent();
        // Set after InitializeComponent, because that method assigns the base title this call
        // formats.
        Text = StartupOptions.FormatWindowTitle(Text, startupOptions);
        // Handlers are attached only after InitializeComponent, because the button, label and list
        // fields are null until it has run.
        btnSelectFile.Click += BtnSelectFile_Click;
        btnExportExcel.Click += BtnExportExcel_Click;
        btnTerms.Click += BtnTerms_Click;
        lblDropHint.DragEnter += LblDropHint_DragEnter;
        lblDropHint.DragDrop += LblDropHint_DragDrop;
        lvResults.SelectedIndexChanged += LvResults_SelectedIndexChanged;
        lvResults.ColumnClick += LvResults_ColumnClick;
        // Captured after InitializeComponent and before any sort, so these are the plain column
        // names with no sort marker.
        _resultListBaseHeaders = lvResults.Columns.Cast<ColumnHeader>().Select(c => c.Text).ToArray();
        // This starts in the idle view with an empty candidates tab, before any batch exists.
        RenderResult(AnalysisResultPresenter.Idle());
        // An index of -1 makes RenderCandidates reset the candidates tab title and clear its text.
        RenderCandidates(-1);
        // 更新確認は初期描画後に行う。Form の露出を初期化経路で待たせない。
        Shown += MainForm_Shown;
        // 閉じた後に更新確認の通信が完了しても UI へ触らないよう、通信自体を打ち切る。
        FormClosing += (_, _) => _updateCheckCancellation.Cancel();
    }

    /// <summary>
    /// Runs after the form first appears, so a slow network check cannot delay showing the window.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        // Without a coordinator, no update check runs and the banner keeps its initial state.
        if (_updateNoticeCoordinator is null)
        {
            return;
        }
        // The first delegate is checked before a notice is applied, so a disposed or closing form
        // is not touched. The token is cancelled in FormClosing.
        await _updateNoticeCoordinator.RunAsync(
            () => !IsDisposed && !Disposing && !_updateCheckCancellation.IsCancellationRequested,
            notice => adBanner.SetNotice(notice, _updateLinkOpener),
            _updateCheckCancellation.Token);
    }

    private void BtnTerms_Click(object? sender, EventArgs e)
    {
        // The form is passed as owner, so the viewer opens in relation to this window.
        _termsViewerOpener.Open(this);
    }

    private async void BtnSelectFile_Click(object? sender, EventArgs e)
    {
        // The handlers are async void and can run again while a batch is in progress. This flag
        // makes a second request a no-op, not a concurrent run.
        if (_isBusy)
        {
            return;
        }

        // With Multiselect on, FileNames holds every chosen path, and the whole set is analysed as
        // one batch.
        using var dialog = new OpenFileDialog
        {
            Title = "解析する .eml ファイルを選択(複数選択可)",
            Filter = "迷惑メール解析対象ファイル (*.eml)|*.eml|すべてのファイル (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Busy state is entered inside AnalyzeBatchAndRenderAsync, after the dialog has
            // closed.
            await AnalyzeBatchAndRenderAsync(dialog.FileNames);
        }
    }

    private async void BtnExportExcel_Click(object? sender, EventArgs e)
    {
        if (_isBusy)
        {
            return;
        }
        // The list is empty before the first analysis, after a rejected batch and after an
        // unexpected error, so each of those cases ends here.
        if (_currentBatchItems.Count == 0)
        {
            MessageBox.Show(this, "出力する解析結果がありません。先にメールを解析してください。", "Excelへ出力",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var methodDialog = new ExportMethodDialog();
        if (methodDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Any choice other than the two listed cases exports nothing.
        switch (methodDialog.SelectedChoice)
        {
            case ExportMethodChoice.AppendToExisting:
                await ExportToExistingFileAsync();
                break;
            case ExportMethodChoice.CreateNew:
                await ExportToNewFileAsync();
                break;
        }
    }

    private async Task ExportToExistingFileAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "追記先のExcelファイルを選択",
            Filter = "Excel ブック (*.xlsx)|*.xlsx|すべてのファイル (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The path is copied to a local, so the worker lambda reads a plain string rather than the
        // dialog.
        var excelPath = dialog.FileName;
        // 一括解析の全件(成功・一部制限あり・解析不能/エラー)をそのままExcelへ渡す。
        var batchResult = new BatchAnalysisResult(BatchAnalysisStatus.Completed, _currentBatchItems, _currentBatchItems.Count, _currentBatchItems.Count, null);
        // Busy starts before the worker runs and is cleared in finally, so the buttons stay
        // disabled for the whole export, including when it fails.
        SetBusy(true);
        try
        {
            // The file work runs off the UI thread. ShowExportResult then runs on the UI thread
            // after the await.
            var result = await Task.Run(() => _excelExporter.AppendBatchResult(excelPath, batchResult));
            ShowExportResult(result);
        }
        catch (Exception ex)
        {
            // The full exception goes to the trace log, and the user sees only a generic message.
            Trace.TraceError($"[{nameof(MainForm)}] Excel出力中に予期しないエラーが発生しました: {ex}");
            MessageBox.Show(this, "Excelへの出力中に予期しないエラーが発生しました。", "Excelへ出力",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task ExportToNewFileAsync()
    {
        // The suggested name is computed from the current local time. OverwritePrompt makes the
        // dialog ask before an existing path is reused.
        using var dialog = new SaveFileDialog
        {
            Title = "新しいExcelファイルの保存先を選択",
            Filter = "Excel ブック (*.xlsx)|*.xlsx",
            DefaultExt = "xlsx",
            FileName = NewWorkbookFactory.SuggestDefaultFileName(DateTimeOffset.Now),
            OverwritePrompt = true,
            AddExtension = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        var excelPath = dialog.FileName;
        // This is the same whole-batch wrapper as the append-to-existing path, so both exports
        // include failed and partial items.
        var batchResult = new BatchAnalysisResult(BatchAnalysisStatus.Completed, _currentBatchItems, _currentBatchItems.Count, _currentBatchItems.Count, null);
        SetBusy(true);
        try
        {
            // The workbook is created first and then filled by the same append path used for
            // existing files. If creation fails, nothing is exported, and finally still clears the
            // busy state.
            var createResult = await Task.Run(() => _newWorkbookFactory.CreateEmptyWorkbook(excelPath, true));
            // Any status other than Success stops here, and the append step is not attempted.
            if (createResult.Status != NewWorkbookCreationStatus.Success)
            {
                MessageBox.Show(this, createResult.Message ?? "新規Excelを作成できませんでした。", "Excelへ出力",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var exportResult = await Task.Run(() => _excelExporter.AppendBatchResult(excelPath, batchResult));
            // This path shows its own message with the saved path and counts, rather than
            // ShowExportResult.
            ShowNewFileExportResult(excelPath, exportResult);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[{nameof(MainForm)}] 新規Excel作成・出力中に予期しないエラーが発生しました: {ex}");
            MessageBox.Show(this, "新規Excelの作成・出力中に予期しないエラーが発生しました。", "Excelへ出力",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// For example, a warning status with a null Message shows the enum name as the whole text.
    /// </summary>
    private void ShowExportResult(ExcelExportResult result)
    {
        // Any status other than Success gets a warning icon. A null message falls back to the
        // status name.
        var icon = result.Status == ExcelExportStatus.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning;
        MessageBox.Show(this, result.Message ?? result.Status.ToString(), "Excelへ出力",
            MessageBoxButtons.OK, icon);
    }

    private void ShowNewFileExportResult(string excelPath, ExcelExportResult result)
    {
        if (result.Status == ExcelExportStatus.Success)
        {
            // The three counts come straight from the exporter's result. This method does not
            // check that they add up to the batch size.
            var message = $"新しいExcelファイルを作成し、解析結果を出力しました。\n\n保存先：\n{excelPath}\n\n"
                          + $"新規登録：{result.NewCount}件\n"
                          + $"重複スキップ：{result.DuplicateSkippedCount}件\n"
                          + $"失敗：{result.FailedCount}件";
            MessageBox.Show(this, message, "Excelへ出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            // The file has already been created at this point and stays on disk even though the
            // append did not succeed. Message may be null, which leaves only the path.
            var message = "新しいExcelファイルは作成しましたが、出力中に問題が発生しました。\n\n"
                          + $"保存先：\n{excelPath}\n\n"
                          + result.Message;
            MessageBox.Show(this, message, "Excelへ出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The effect is also None when e.Data is null, because the null-conditional yields null and
    /// the ?? turns it into false.
    /// </summary>
    private void LblDropHint_DragEnter(object? sender, DragEventArgs e)
    {
        // While busy, the drop effect is None, so the cursor shows the drop as refused. DragDrop
        // checks _isBusy again.
        e.Effect = !_isBusy && (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void LblDropHint_DragDrop(object? sender, DragEventArgs e)
    {
        // Checked again here because a drop can arrive after busy began, even though DragEnter
        // already refused it.
        if (_isBusy)
        {
            return;
        }
        // Data that is not a file list, or an empty list, is ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            await AnalyzeBatchAndRenderAsync(files);
        }
    }

    private void LvResults_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The value is the batch position from the row's Tag, not the row's position on screen.
        var sourceIndex = SelectedSourceIndex();
        // The Tag may still refer to an earlier, larger batch while rows are being rebuilt, so
        // out-of-range positions are ignored.
        if (sourceIndex < 0 || sourceIndex >= _currentBatchItems.Count)
        {
            // When the selection is cleared, the index is -1 and the detail view keeps showing the
            // last mail.
            return;
        }
        // The detail view and the candidates tab are both driven by the same batch position, so
        // they always describe the same mail.
        RenderResult(PresentItem(sourceIndex));
        RenderCandidates(sourceIndex);
    }

    /// <summary>
    /// 一括解析の1行ぶんを詳細表示のVMにする。
    /// </summary>
    private AnalysisResultViewModel PresentItem(int sourceIndex)
    {
        // The caller must pass a position already checked against _currentBatchItems; this method
        // does no range check of its own.
        var outcome = _currentBatchItems[sourceIndex].Outcome;
        // 受信日時は MailData がある時だけ解決する。
        var mailTime = outcome.Result?.MailData is { } data ? _timestampResolver.Resolve(data) : null;
        return AnalysisResultPresenter.Present(outcome, mailTime);
    }

    /// <summary>
    /// 一覧で選択している行の本来の並び位置(バッチ内の位置)を返す。一覧は列ごとの
    /// 並べ替え表示の都合でバッチの並びと違うことがあるので、Tag(本来の並び位置)
    /// を読む。未選択・不正な状態なら -1。
    /// </summary>
    private int SelectedSourceIndex()
    {
        // MultiSelect is off, so at most one item is selected and the first entry is that item.
        if (lvResults.SelectedItems.Count > 0
            && lvResults.SelectedItems[0].Tag is int sourceIndex)
        {
            return sourceIndex;
        }
        // Also returned when a row's Tag is not a boxed int. FillResultList always stores an int
        // there.
        return -1;
    }

    /// <summary>
    /// 一括解析の一覧の列ヘッダーがクリックされた時、その列の並べ替えを切り替える。
    /// 並べ替えの状態は AnalysisResultListView が持つ。
    /// </summary>
    private void LvResults_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Column indexes outside ResultListColumn are ignored. The cast below and the header loop
        // assume column i of the list is enum value i, so adding or reordering columns must keep
        // the two in step.
        if (_isBusy || !Enum.IsDefined(typeof(ResultListColumn), e.Column))
        {
            return;
        }
        try
        {
            // 並べ替えても直前の選択を引き継ぐ。
            var selectedSourceIndex = SelectedSourceIndex();
            // The sort model decides the next direction. This method only rebuilds the rows from
            // it.
            _resultList.ToggleSort((ResultListColumn)e.Column);
            // For example, if batch item 3 was selected and the new sort shows it in row 5, row 5
            // is selected again.
            FillResultList(selectSourceIndex: selectedSourceIndex);
        }
        catch (Exception ex)
        {
            // A failure is only logged. The list keeps whatever FillResultList had already done
            // before it threw.
            Trace.TraceError($"[{nameof(MainForm)}] 解析結果一覧の並べ替えに失敗しました: {ex}");
        }
    }

    /// <summary>
    /// 一括解析の一覧を、現在の見え方(列ヘッダーの文言・行の順・色)で行ごと置き直す。
    /// 並び位置は行の Tag で持つ。
    /// selectSourceIndex: バッチ内の位置(null は先頭行)。行に無い指定は先頭行を選ぶ。
    /// </summary>
    private void FillResultList(int? selectSourceIndex)
    {
        // EndUpdate sits in finally so a failure while filling rows cannot leave the list with
        // redrawing suspended.
        lvResults.BeginUpdate();
        try
        {
            // Rows are rebuilt from scratch each time, so no ListViewItem survives a sort or a new
            // batch.
            lvResults.Items.Clear();
            foreach (var row in _resultList.DisplayRows)
            {
                // The row's SourceIndex is stored as a boxed int in Tag, which SelectedSourceIndex
                // reads back with a type pattern.
                var listItem = new ListViewItem(row.Cells.ToArray()) { BackColor = row.BackColor, Tag = row.SourceIndex };
                lvResults.Items.Add(listItem);
            }
            // 列ヘッダーの文言は並べ替えの状態に合わせる。
            for (var i = 0; i < _resultListBaseHeaders.Length && i < lvResults.Columns.Count; i++)
            {
                // The text is always rebuilt from the headers captured at startup. Building it
                // from the current text would stack one sort marker on another.
                lvResults.Columns[i].Text = AnalysisResultListSorter.HeaderText(
                    _resultListBaseHeaders[i], (ResultListColumn)i, _resultList.SortState);
            }
        }
        finally
        {
            lvResults.EndUpdate();
        }
        // With no rows there is nothing to select, and indexing Items[0] below would throw.
        if (lvResults.Items.Count == 0)
        {
            return;
        }
        // 指定の解析結果の行を選択し直す。
        var displayIndex = _resultList.DisplayIndexOf(selectSourceIndex ?? -1);
        // A null selectSourceIndex becomes -1. When DisplayIndexOf gives a negative value, the
        // first row is used.
        var item = lvResults.Items[displayIndex >= 0 ? displayIndex : 0];
        item.Selected = true;
        // Focused puts keyboard navigation on the chosen row. EnsureVisible scrolls it into view
        // after a sort has moved it.
        item.Focused = true;
        item.EnsureVisible();
    }

    private async Task AnalyzeBatchAndRenderAsync(IReadOnlyList<string> filePaths)
    {
        // Busy is entered before the worker starts, so buttons, list and drops are blocked until
        // finally runs.
        SetBusy(true);
        try
        {
            // Everything below runs on a worker thread, and only plain values come back. The
            // fields and controls are assigned after the await, back on the UI thread.
            var (batchResult, historyResult, candidateResults, relationResults) = await Task.Run(() =>
            {
                // 一括解析し、履歴DBが使える時は解析結果を解析履歴へ保存する。
                var batch = _analysisService.AnalyzeBatch(filePaths);
                // This is null when no recorder exists. The candidate and relation steps below
                // then also yield null lists.
                var history = _historyRecorder?.RecordBatch(batch);
                // 履歴へ保存できたメールだけ、過去メール候補を探す。
                var candidates = history?.Items
                    .Select(h => h.Status == AnalysisHistoryRecordStatus.Saved && _candidateFinder is not null
                        ? _candidateFinder.Search(h.SaveResult!.MailId)
                        : null)
                    .ToList();
                // 候補検索に成功したメールだけ、候補との関連を評価する。
                var relations = candidates?
                    .Select(c => c is not null && c.Status == CampaignCandidateSearchStatus.Completed && _relationCoordinator is not null
                        ? _relationCoordinator.EvaluateCandidates(c)
                        : null)
                    .ToList();
                // The four values come back as one tuple, so the UI thread receives them together.
                return (batch, history, candidates, relations);
            });
            // A null result from any step becomes an empty list. Later lookups by position then
            // treat every mail as having no result.
            _currentHistoryItems = historyResult?.Items ?? Array.Empty<AnalysisHistoryRecordResult>();
            _currentCandidateResults = candidateResults ?? new List<CampaignCandidateSearchResult>();
            _currentRelationResults = relationResults ?? new List<CampaignRelationBatch>();
            // Batch rendering must come first. It sets the summary text, and RenderHistorySummary
            // appends to that text.
            RenderBatchResult(batchResult);
            RenderHistorySummary(historyResult, candidateResults);
        }
        catch (Exception ex)
        {
            // Every index-aligned list is reset together. Keeping some of them would pair rows of
            // the old batch with results of the new one.
            Trace.TraceError($"[{nameof(MainForm)}] 一括解析の画面表示中に予期しないエラーが発生しました: {ex}");
            // The failure may come from the worker or from rendering, so the batch and rows are
            // cleared along with the result lists.
            _currentBatchItems = Array.Empty<BatchAnalysisItem>();
            _resultList.SetRows(Array.Empty<ResultListRow>());
            _currentHistoryItems = Array.Empty<AnalysisHistoryRecordResult>();
            _currentCandidateResults = Array.Empty<CampaignCandidateSearchResult>();
            _currentRelationResults = Array.Empty<CampaignRelationBatch>();
            lvResults.Items.Clear();
            lblBatchSummary.Text = "";
            // The detail area switches to the error view rather than keeping the previous mail's
            // details.
            RenderResult(AnalysisResultPresenter.UnexpectedGuiError());
            RenderCandidates(-1);
        }
        finally
        {
            // The busy state is cleared here on every path, so the buttons come back even after an
            // error.
            SetBusy(false);
        }
    }

    /// <summary>
    /// The button and list states and the drag-enter effect all follow this one flag. It is always
    /// reset in finally by its callers.
    /// </summary>
    private void SetBusy(bool busy)
    {
        // The label text is reset each time busy starts, so it shows the same message for analysis
        // and for export.
        _isBusy = busy;
        btnSelectFile.Enabled = !busy;
        btnExportExcel.Enabled = !busy;
        lvResults.Enabled = !busy;
        lblAnalyzing.Visible = busy;
        if (busy)
        {
            lblAnalyzing.Text = "解析中です…";
        }
    }

    /// <summary>
    /// Sets _currentBatchItems and the list model, then shows the first displayed row in the detail
    /// view.
    /// </summary>
    private void RenderBatchResult(BatchAnalysisResult batchResult)
    {
        // Old rows are removed first, so the rejected path never shows rows from the previous
        // batch.
        lvResults.Items.Clear();

        // Over the limit, the current items are cleared as well, so Excel export reports nothing
        // to export instead of sending the previous batch.
        if (batchResult.Status == BatchAnalysisStatus.RejectedTooManyFiles)
        {
            _currentBatchItems = Array.Empty<BatchAnalysisItem>();
            _resultList.SetRows(Array.Empty<ResultListRow>());
            // The dark red text marks the rejection. The normal path below sets the colour back to
            // black.
            lblBatchSummary.ForeColor = Color.FromArgb(120, 20, 20);
            lblBatchSummary.Text = "⛔ " + (batchResult.Message ?? "選択されたファイル数が上限を超えています。");
            RenderCandidates(-1);
            RenderResult(AnalysisResultPresenter.Idle());
            return;
        }

        _currentBatchItems = batchResult.Items;
        // Rows use the same resolver as the detail view, so the list and the detail show the same
        // received time.
        _resultList.SetRows(AnalysisResultListPresenter.CreateRows(_currentBatchItems, _timestampResolver));
        var successCount = _currentBatchItems.Count(i => i.Outcome.Status == MailAnalysisStatus.Success);
        var partialCount = _currentBatchItems.Count(i => i.Outcome.Status == MailAnalysisStatus.PartialSuccess);
        // Every status other than the two counted above falls into this bucket. For example, 10
        // items with 6 Success and 1 PartialSuccess give 3 here.
        var failedCount = _currentBatchItems.Count - successCount - partialCount;
        lblBatchSummary.ForeColor = Color.Black;
        lblBatchSummary.Text = $"{_currentBatchItems.Count}件解析: 解析完了 {successCount}件 / " +
                               $"一部制限あり {partialCount}件 / 解析不能・エラー {failedCount}件" +
                               "  ※一覧から1件選択すると下部に詳細が表示されます";
        // A null index selects the first displayed row, which may not be batch item 0 once a sort
        // is active.
        FillResultList(selectSourceIndex: null);

        // 一覧の先頭行の解析結果を詳細に表示する。
        var sourceIndex = _resultList.SourceIndexAt(0);
        // The first displayed row is mapped back to its batch position. Otherwise the idle view
        // and an empty candidates tab are shown.
        if (sourceIndex >= 0)
        {
            RenderResult(PresentItem(sourceIndex));
            RenderCandidates(sourceIndex);
        }
        else
        {
            RenderResult(AnalysisResultPresenter.Idle());
            RenderCandidates(-1);
        }
    }

    /// <summary>
    /// 一括解析の履歴DBへの保存結果と過去メール候補の件数を、解析結果サマリ(lblBatchSummary)へ
    /// 追記する。
    /// </summary>
    private void RenderHistorySummary(AnalysisHistoryBatchSummary? summary, IReadOnlyList<CampaignCandidateSearchResult?>? candidateResults)
    {
        // Nothing is appended when there is no recorder, or when the batch produced no history
        // items, such as after a rejected batch.
        if (summary is null || summary.Items.Count == 0)
        {
            return;
        }
        // This appends to the text RenderBatchResult just set, so it must run after it. Without a
        // history recorder, the summary is null and nothing is added.
        lblBatchSummary.Text += summary.FailedCount > 0
            ? $"\n⚠ 解析履歴DBへの保存に失敗: {summary.FailedCount}件(解析結果・Excel出力には影響しません) / 保存 {summary.SavedCount}件"
            : $"\n解析履歴DBへ保存: {summary.SavedCount}件";

        // 過去メール候補が見つかったメールの件数と、候補検索に失敗した件数もサマリに出す。
        if (candidateResults is null)
        {
            return;
        }
        // Null entries, which mean the mail was not saved, are left out of both counts below.
        var successResults = candidateResults.Where(r => r is not null
            && r.Status == CampaignCandidateSearchStatus.Completed).ToList();
        // For example, three completed searches with 2, 0 and 1 qualified candidates give a found
        // count of 2.
        var foundCount = successResults.Count(r => r!.QualifiedCandidateCount > 0);
        // Only Failed and MailNotFound count as failures. Any other non-success status is
        // counted neither as found nor as failed.
        var failedCount = candidateResults.Count(r => r is not null
            && r.Status is CampaignCandidateSearchStatus.Failed
                or CampaignCandidateSearchStatus.MailNotFound);
        // This part is added whenever candidate results exist, even when the found count is zero.
        lblBatchSummary.Text += $" / 過去メール候補ありのメール: {foundCount}件(詳細は「過去メール候補」タブ)";
        if (failedCount > 0)
        {
            lblBatchSummary.Text += $" / ⚠ 候補検索に失敗: {failedCount}件";
        }
    }

    /// <summary>
    /// 詳細タブの「過去メール候補」タブを選択中の解析結果へ合わせて更新する。表示の組み立ては
    /// CampaignCandidatePresenter が行う。
    /// </summary>
    private void RenderCandidates(int index)
    {
        // This covers -1 and any position past the current batch. The tab gets the title for "no
        // result", and its text is cleared.
        if (index < 0 || index >= _currentBatchItems.Count)
        {
            tabPageCandidates.Text = CampaignCandidatePresenter.TabTitle(null);
            txtCandidates.Text = "";
            return;
        }
        // 位置に対応する結果が無い時は未実施(null)として渡す。
        AnalysisHistoryRecordResult? history = index < _currentHistoryItems.Count ? _currentHistoryItems[index] : null;
        // Each list is read at the same batch position. A shorter list yields null, which the
        // presenter treats as a step that did not run.
        CampaignCandidateSearchResult? candidate = index < _currentCandidateResults.Count ? _currentCandidateResults[index] : null;
        CampaignRelationBatch? relation = index < _currentRelationResults.Count ? _currentRelationResults[index] : null;
        tabPageCandidates.Text = CampaignCandidatePresenter.TabTitle(candidate);
        // The first argument tells the presenter whether history and candidate search are both
        // configured.
        txtCandidates.Text = CampaignCandidatePresenter.Details(
            _historyRecorder is not null && _candidateFinder is not null, history, candidate, relation);
    }

    /// <summary>
    /// 表示中の解析結果の画面描画。表示の元は AnalysisResultPresenter が返す VM。
    /// </summary>
    private void RenderResult(AnalysisResultViewModel vm)
    {
        lblStatus.BackColor = vm.StatusBackColor;
        lblStatus.ForeColor = vm.StatusForeColor;
        // An empty or null detail leaves only the status label, with no separator.
        lblStatus.Text = string.IsNullOrEmpty(vm.StatusDetail)
            ? "解析状態: " + vm.StatusLabel
            : "解析状態: " + vm.StatusLabel + " ― " + vm.StatusDetail;

        lblAttention.BackColor = vm.AttentionBackColor;
        lblAttention.ForeColor = vm.AttentionForeColor;
        // When the level is not meaningful, the label is still shown, with a suffix marking it as
        // undeterminable.
        lblAttention.Text = vm.AttentionLevelIsMeaningful
            ? "注意度: " + vm.AttentionLevelLabel
            : "注意度: " + vm.AttentionLevelLabel + "(判定不能)";

        lblAttentionNote.Text = vm.AttentionNote;
        lblAttentionNote.BackColor = vm.AttentionNoteBackColor;
        lblAttentionNote.ForeColor = vm.AttentionNoteForeColor;

        // Rows are rebuilt from the view model each time, so no row from the previous mail is left
        // behind.
        lvMailInfo.Items.Clear();
        foreach (var row in vm.MailInfo)
        {
            lvMailInfo.Items.Add(new ListViewItem(new[] { row.Label, row.Value }));
        }

        lvFindings.Items.Clear();
        // Groups are cleared along with the items, so groups for categories from the previous mail
        // are not left in the list.
        lvFindings.Groups.Clear();
        // 確認ポイントはカテゴリごとにグループへまとめて並べる。
        var groupsByCategory = new Dictionary<FindingCategory, ListViewGroup>();
        // Groups are added in enum order and only for categories that have findings. Each group's
        // label comes from the first finding in that category.
        foreach (var category in Enum.GetValues<FindingCategory>())
        {
            // A category with no findings gets no group, so empty headings never appear.
            if (vm.Findings.FirstOrDefault(f => f.Category == category) is not null)
            {
                var group = new ListViewGroup(vm.Findings.First(f => f.Category == category).CategoryLabel);
                lvFindings.Groups.Add(group);
                groupsByCategory[category] = group;
            }
        }
        foreach (var finding in vm.Findings)
        {
            // The four cells follow the column order set in InitializeComponent: icon, title,
            // description, evidence.
            var item = new ListViewItem(new[]
            {
                finding.Icon,
                finding.Title,
                finding.Description,
                finding.Evidence
            })
            {
                BackColor = finding.CategoryBackColor,
                ForeColor = finding.CategoryForeColor,
                Group = groupsByCategory[finding.Category]
            };
            lvFindings.Items.Add(item);
        }

        lstWarnings.Items.Clear();
        // Warnings appear in the order the view model gives them.
        foreach (var warning in vm.ParseWarnings)
        {
            lstWarnings.Items.Add(warning);
        }
        // A placeholder line keeps the tab from looking blank when there are no warnings.
        if (vm.ParseWarnings.Count == 0)
        {
            lstWarnings.Items.Add("(解析警告はありません)");
        }
    }

    /// <summary>
    /// Frees the components container when it exists, then lets the base Form dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the whole control tree with layout suspended, then resumes it. The root table has
    /// eleven rows: ten fixed heights, and a last percent row that gives the tab control the
    /// remaining space. The summary list's column order here must match ResultListColumn, which the
    /// sort code casts from column indexes. AllowDrop on the drop label is what enables its drag
    /// events. The window title set at the end is the base text that the constructor later formats.
    /// </summary>
    private void InitializeComponent()
    {
        tlpRoot = new TableLayoutPanel();
        tlpHeader = new TableLayoutPanel();
        adBanner = new AdBannerControl();
        lblTitle = new Label();
        lblDropHint = new Label();
        flpActions = new FlowLayoutPanel();
        btnSelectFile = new Button();
        btnExportExcel = new Button();
        btnTerms = new Button();
        lblAnalyzing = new Label();
        lblDisclaimer = new Label();
        lblBatchSummary = new Label();
        lvResults = new ListView();
        colBatchStatus = new ColumnHeader();
        colBatchAttention = new ColumnHeader();
        colBatchDate = new ColumnHeader();
        colBatchTo = new ColumnHeader();
        colBatchDisplayName = new ColumnHeader();
        colBatchFrom = new ColumnHeader();
        colBatchSubject = new ColumnHeader();
        lblStatus = new Label();
        lblAttention = new Label();
        lblAttentionNote = new Label();
        tabResults = new TabControl();
        tabPageMailInfo = new TabPage();
        lvMailInfo = new ListView();
        colInfoLabel = new ColumnHeader();
        colInfoValue = new ColumnHeader();
        tabPageFindings = new TabPage();
        lvFindings = new ListView();
        colFindingIcon = new ColumnHeader();
        colFindingTitle = new ColumnHeader();
        colFindingDescription = new ColumnHeader();
        colFindingEvidence = new ColumnHeader();
        tabPageWarnings = new TabPage();
        lstWarnings = new ListBox();
        tabPageCandidates = new TabPage();
        txtCandidates = new TextBox();
        tlpRoot.SuspendLayout();
        tlpHeader.SuspendLayout();
        tabResults.SuspendLayout();
        tabPageMailInfo.SuspendLayout();
        tabPageFindings.SuspendLayout();
        tabPageWarnings.SuspendLayout();
        tabPageCandidates.SuspendLayout();
        SuspendLayout();
        //
        // tlpRoot
        //
        tlpRoot.Dock = DockStyle.Fill;
        tlpRoot.ColumnCount = 1;
        tlpRoot.RowCount = 11;
        tlpRoot.Padding = new Padding(12);
        tlpRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 190f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
        tlpRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpRoot.Controls.Add(tlpHeader, 0, 0);
        tlpRoot.Controls.Add(lblDropHint, 0, 1);
        tlpRoot.Controls.Add(flpActions, 0, 2);
        tlpRoot.Controls.Add(lblAnalyzing, 0, 3);
        tlpRoot.Controls.Add(lblDisclaimer, 0, 4);
        tlpRoot.Controls.Add(lblBatchSummary, 0, 5);
        tlpRoot.Controls.Add(lvResults, 0, 6);
        tlpRoot.Controls.Add(lblStatus, 0, 7);
        tlpRoot.Controls.Add(lblAttention, 0, 8);
        tlpRoot.Controls.Add(lblAttentionNote, 0, 9);
        tlpRoot.Controls.Add(tabResults, 0, 10);
        //
        // tlpHeader
        //
        tlpHeader.Dock = DockStyle.Fill;
        tlpHeader.Margin = new Padding(0);
        tlpHeader.Padding = new Padding(0);
        tlpHeader.ColumnCount = 2;
        tlpHeader.RowCount = 1;
        tlpHeader.TabIndex = 20;
        tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpHeader.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpHeader.Controls.Add(lblTitle, 0, 0);
        tlpHeader.Controls.Add(adBanner, 1, 0);
        //
        // adBanner
        //
        adBanner.Dock = DockStyle.Fill;
        adBanner.Margin = new Padding(0);
        //
        // lblTitle
        //
        lblTitle.Dock = DockStyle.Fill;
        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Yu Gothic UI", 15f, FontStyle.Bold);
        lblTitle.Text = "不審メールチェック";
        lblTitle.TextAlign = ContentAlignment.MiddleLeft;
        //
        // lblDropHint
        //
        lblDropHint.Dock = DockStyle.Fill;
        lblDropHint.AutoSize = false;
        lblDropHint.BorderStyle = BorderStyle.FixedSingle;
        lblDropHint.BackColor = Color.FromArgb(250, 250, 250);
        lblDropHint.TextAlign = ContentAlignment.MiddleCenter;
        lblDropHint.Font = new Font("Yu Gothic UI", 11f);
        lblDropHint.Text = "ここに .eml ファイルをドラッグ&ドロップ(複数選択可)";
        lblDropHint.AllowDrop = true;
        //
        // flpActions
        //
        flpActions.Dock = DockStyle.Fill;
        flpActions.FlowDirection = FlowDirection.LeftToRight;
        flpActions.WrapContents = false;
        flpActions.AutoSize = false;
        flpActions.Controls.Add(btnSelectFile);
        flpActions.Controls.Add(btnExportExcel);
        flpActions.Controls.Add(btnTerms);
        //
        // btnSelectFile
        //
        btnSelectFile.AutoSize = true;
        btnSelectFile.Padding = new Padding(12, 4, 12, 4);
        btnSelectFile.Text = "ファイルを選択...(複数選択可)";
        btnSelectFile.UseVisualStyleBackColor = true;
        //
        // btnExportExcel
        //
        btnExportExcel.AutoSize = true;
        btnExportExcel.Margin = new Padding(8, 0, 0, 0);
        btnExportExcel.Padding = new Padding(12, 4, 12, 4);
        btnExportExcel.Text = "Excelへ出力...";
        btnExportExcel.UseVisualStyleBackColor = true;
        //
        // btnTerms
        //
        btnTerms.AutoSize = true;
        btnTerms.Margin = new Padding(8, 0, 0, 0);
        btnTerms.Padding = new Padding(12, 4, 12, 4);
        btnTerms.Text = "利用条件・ライセンス…";
        btnTerms.UseVisualStyleBackColor = true;
        //
        // lblAnalyzing
        //
        lblAnalyzing.Dock = DockStyle.Fill;
        lblAnalyzing.AutoSize = false;
        lblAnalyzing.ForeColor = Color.FromArgb(21, 67, 96);
        lblAnalyzing.TextAlign = ContentAlignment.MiddleLeft;
        lblAnalyzing.Text = "解析中です…";
        lblAnalyzing.Visible = false;
        //
        // lblDisclaimer
        //
        lblDisclaimer.Dock = DockStyle.Fill;
        lblDisclaimer.AutoSize = false;
        lblDisclaimer.ForeColor = Color.FromArgb(133, 100, 4);
        lblDisclaimer.Font = new Font("Yu Gothic UI", 8.5f);
        lblDisclaimer.Text = "⚠ 本ツールの判定は参考情報です。「色なし」であっても安全を保証するものではありません。内容に違和感がある場合はご確認ください。";
        //
        // lblBatchSummary
        //
        lblBatchSummary.Dock = DockStyle.Fill;
        lblBatchSummary.AutoSize = false;
        lblBatchSummary.Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
        lblBatchSummary.TextAlign = ContentAlignment.MiddleLeft;
        //
        // lvResults
        //
        lvResults.Dock = DockStyle.Fill;
        lvResults.View = View.Details;
        lvResults.FullRowSelect = true;
        lvResults.MultiSelect = false;
        lvResults.GridLines = true;
        lvResults.Scrollable = true;
        lvResults.HideSelection = false;
        lvResults.Columns.Add(colBatchStatus);
        lvResults.Columns.Add(colBatchAttention);
        lvResults.Columns.Add(colBatchDate);
        lvResults.Columns.Add(colBatchTo);
        lvResults.Columns.Add(colBatchDisplayName);
        lvResults.Columns.Add(colBatchFrom);
        lvResults.Columns.Add(colBatchSubject);
        colBatchStatus.Text = "解析状態";
        colBatchStatus.Width = 110;
        colBatchAttention.Text = "注意度";
        colBatchAttention.Width = 150;
        colBatchDate.Text = "受信日時(日本時間)";
        colBatchDate.Width = 130;
        colBatchTo.Text = "宛先(To)";
        colBatchTo.Width = 160;
        colBatchDisplayName.Text = "表示名";
        colBatchDisplayName.Width = 110;
        colBatchFrom.Text = "From";
        colBatchFrom.Width = 180;
        colBatchSubject.Text = "件名";
        colBatchSubject.Width = 220;
        //
        // lblStatus
        //
        lblStatus.Dock = DockStyle.Fill;
        lblStatus.AutoSize = false;
        lblStatus.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
        lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        lblStatus.Padding = new Padding(8, 0, 8, 0);
        //
        // lblAttention
        //
        lblAttention.Dock = DockStyle.Fill;
        lblAttention.AutoSize = false;
        lblAttention.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
        lblAttention.TextAlign = ContentAlignment.MiddleLeft;
        lblAttention.Padding = new Padding(8, 0, 8, 0);
        //
        // lblAttentionNote
        //
        lblAttentionNote.Dock = DockStyle.Fill;
        lblAttentionNote.AutoSize = false;
        lblAttentionNote.ForeColor = Color.FromArgb(33, 33, 33);
        lblAttentionNote.BackColor = Color.FromArgb(245, 245, 245);
        lblAttentionNote.Font = new Font("Yu Gothic UI", 11f, FontStyle.Bold);
        lblAttentionNote.TextAlign = ContentAlignment.MiddleLeft;
        lblAttentionNote.Padding = new Padding(12, 6, 12, 6);
        //
        // tabResults
        //
        tabResults.Dock = DockStyle.Fill;
        tabResults.Controls.Add(tabPageMailInfo);
        tabResults.Controls.Add(tabPageFindings);
        tabResults.Controls.Add(tabPageWarnings);
        tabResults.Controls.Add(tabPageCandidates);
        //
        // tabPageMailInfo
        //
        tabPageMailInfo.Text = "基本メール情報";
        tabPageMailInfo.UseVisualStyleBackColor = true;
        tabPageMailInfo.Controls.Add(lvMailInfo);
        //
        // lvMailInfo
        //
        lvMailInfo.Dock = DockStyle.Fill;
        lvMailInfo.View = View.Details;
        lvMailInfo.FullRowSelect = true;
        lvMailInfo.GridLines = true;
        lvMailInfo.Scrollable = true;
        lvMailInfo.Columns.Add(colInfoLabel);
        lvMailInfo.Columns.Add(colInfoValue);
        colInfoLabel.Text = "項目";
        colInfoLabel.Width = 260;
        colInfoValue.Text = "内容";
        colInfoValue.Width = 560;
        //
        // tabPageFindings
        //
        tabPageFindings.Text = "確認ポイント";
        tabPageFindings.UseVisualStyleBackColor = true;
        tabPageFindings.Controls.Add(lvFindings);
        //
        // lvFindings
        //
        lvFindings.Dock = DockStyle.Fill;
        lvFindings.View = View.Details;
        lvFindings.FullRowSelect = true;
        lvFindings.GridLines = true;
        lvFindings.Scrollable = true;
        lvFindings.ShowGroups = true;
        lvFindings.Columns.Add(colFindingIcon);
        lvFindings.Columns.Add(colFindingTitle);
        lvFindings.Columns.Add(colFindingDescription);
        lvFindings.Columns.Add(colFindingEvidence);
        colFindingIcon.Text = "";
        colFindingIcon.Width = 32;
        colFindingTitle.Text = "確認ポイント";
        colFindingTitle.Width = 220;
        colFindingDescription.Text = "説明";
        colFindingDescription.Width = 340;
        colFindingEvidence.Text = "根拠";
        colFindingEvidence.Width = 260;
        //
        // tabPageWarnings
        //
        tabPageWarnings.Text = "解析警告";
        tabPageWarnings.UseVisualStyleBackColor = true;
        tabPageWarnings.Controls.Add(lstWarnings);
        //
        // lstWarnings
        //
        lstWarnings.Dock = DockStyle.Fill;
        lstWarnings.HorizontalScrollbar = true;
        lstWarnings.IntegralHeight = false;
        //
        // tabPageCandidates
        //
        tabPageCandidates.Text = "過去メール候補";
        tabPageCandidates.UseVisualStyleBackColor = true;
        tabPageCandidates.Controls.Add(txtCandidates);
        //
        // txtCandidates
        //
        txtCandidates.Dock = DockStyle.Fill;
        txtCandidates.Multiline = true;
        txtCandidates.ReadOnly = true;
        txtCandidates.WordWrap = false;
        txtCandidates.ScrollBars = ScrollBars.Both;
        txtCandidates.BackColor = SystemColors.Window;
        txtCandidates.Font = new Font("Yu Gothic UI", 9f);
        //
        // MainForm
        //
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(980, 796);
        MinimumSize = new Size(820, 656);
        Text = "不審メールチェック";
        Controls.Add(tlpRoot);
        tabPageCandidates.ResumeLayout(false);
        tabPageCandidates.PerformLayout();
        tabPageWarnings.ResumeLayout(false);
        tabPageFindings.ResumeLayout(false);
        tabPageMailInfo.ResumeLayout(false);
        tabResults.ResumeLayout(false);
        tlpHeader.ResumeLayout(false);
        tlpRoot.ResumeLayout(false);
        ResumeLayout(false);
    }
}
