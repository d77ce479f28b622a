/*
 * Builds the conflict step of the setup as a vertical panel: a heading and intro, one boxed row
 * per conflict in the report, and a closing note. Each row offers two radio buttons, keep the
 * other add-on or disable the VALTAREN copy, plus a confirmation box that appears only when disabling
 * needs the whole package. Every change runs UpdateChoices, which rewrites each row's explanation,
 * recomputes Ready over all rows and raises Changed; the caller then reads Choices. Labels wrap at
 * 540 pixels until Fit is called with the real width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FenreRo {
    /// <summary>Asks, per conflict, whether to disable the VALTAREN copy or keep the other one.</summary>
    internal sealed class ConflictList:TableLayoutPanel {
        /// <summary>
        /// Holds each conflict's controls in report order; UpdateChoices and Choices both walk it.
        /// </summary>
        private readonly List<Row> rows=new List<Row>();
        /// <summary>
        /// Every label added through AddDetail, including those inside rows, so Fit can re-wrap
        /// them all at once.
        /// </summary>
        private readonly List<Label> details=new List<Label>();
        private readonly string language;
        /// <summary>
        /// True only when every row is decided; with an empty report the loop never runs and it is
        /// true.
        /// </summary>
        internal bool Ready { get; private set; }
        /// <summary>
        /// Raised after each recompute; the first recompute, in the constructor, fires before
        /// anyone can subscribe.
        /// </summary>
        internal event EventHandler Changed;

        internal ConflictList(string language,ModConflicts.Report report) {
            this.language=language;
            Dock=DockStyle.Top; AutoSize=true; AutoSizeMode=AutoSizeMode.GrowAndShrink;
            ColumnCount=1; Margin=new Padding(0); BackColor=Color.Transparent;

            var title=TextLabel(Texts.Get(language,"conflictTitle"),ValtarenDesign.Design.Text);
            title.Font=new Font("Segoe UI",10f,FontStyle.Bold);
            AddDetail(this,title);
            AddDetail(this,TextLabel(Texts.Get(language,"conflictIntro"),ValtarenDesign.Design.TextSecondary));
            foreach(var conflict in report.Conflicts) AddRow(conflict);
            AddDetail(this,TextLabel(Texts.Get(language,"conflictNote"),ValtarenDesign.Design.TextSecondary));
            // Sets the initial result texts and Ready, since each row's default selection was set
            // before its handlers were attached and so fired nothing.
            UpdateChoices(null,EventArgs.Empty);
        }

        internal Dictionary<string,string> Choices {
            get {
                // Rows that cannot move and are not kept are left out. Values: keep; valtaren-package
                // when VALTAREN is chosen, the whole package is required and confirmed; otherwise valtaren.
                // Two conflicts whose Choice differs only by case make ToDictionary throw
                // ArgumentException.
                return rows.Where(row => row.Conflict.CanMove || row.Keep.Checked)
                    .ToDictionary(
                        row => row.Conflict.Choice,
                        row => row.Keep.Checked ? "keep"
                            : row.Conflict.RequiresWhole && row.Whole.Checked
                                ? "valtaren-package"
                                : "valtaren",
                        StringComparer.OrdinalIgnoreCase);
            }
        }

        internal void Fit(int width) {
            // Height 0 leaves height unlimited so text wraps; width 500 gives 474, and any width
            // under 266 gives the 240 floor.
            foreach(var label in details) label.MaximumSize=new Size(Math.Max(240,width-26),0);
        }

        private void AddRow(ModConflicts.Conflict conflict) {
            var row=new Row{ Conflict=conflict };
            var panel=new TableLayoutPanel{
                Dock=DockStyle.Top, AutoSize=true, ColumnCount=1,
                AutoSizeMode=AutoSizeMode.GrowAndShrink, BackColor=ValtarenDesign.Design.SurfaceRaised,
                Padding=new Padding(12,8,12,8), Margin=new Padding(0,6,0,6)
            };
            Controls.Add(panel);

            // A blank version adds nothing, so there is no trailing space.
            var caption=TextLabel(
                conflict.Title+(conflict.Version.Length==0?"":" "+conflict.Version),
                ValtarenDesign.Design.Text);
            caption.Font=new Font("Segoe UI",10f,FontStyle.Bold);
            AddDetail(panel,caption);
            AddDetail(panel,TextLabel(
                Texts.Get(language,conflict.Loose?"conflictLoose":"conflictPackage",conflict.Key),
                ValtarenDesign.Design.TextSecondary));
            if(conflict.Unchecked)
                AddDetail(panel,TextLabel(Texts.Get(language,"conflictUnreadable"),ValtarenDesign.Design.TextSecondary));
            if(conflict.OwnName)
                AddDetail(panel,TextLabel(Texts.Get(language,"conflictOwnName"),ValtarenDesign.Design.TextSecondary));

            // Only the first resource is named; with three resources the More text gets that one
            // and 2. Features are listed only alongside resources.
            if(conflict.Resources.Count>0) {
                var resources=conflict.Resources[0];
                if(conflict.Resources.Count>1)
                    resources=Texts.Format(language,"conflictMore",resources,conflict.Resources.Count-1);
                AddDetail(panel,TextLabel(Texts.Get(language,"conflictResources",resources),ValtarenDesign.Design.TextSecondary));
                AddDetail(panel,TextLabel(Texts.Get(language,"conflictFeatures",Features(conflict)),ValtarenDesign.Design.TextSecondary));
            }

            // Hidden when keeping is not possible, and never checked at first.
            row.Keep=new RadioButton{
                Text=Texts.Get(language,"conflictKeep"),AutoSize=true,
                Visible=conflict.KeepPossible,ForeColor=ValtarenDesign.Design.Text
            };
            // Preselected whenever the VALTAREN copy can move. Both buttons share the choices panel, so
            // Windows Forms lets only one be checked.
            row.Valtaren=new RadioButton{
                Text=Texts.Get(language,"conflictValtaren"),AutoSize=true,
                Checked=conflict.CanMove,Visible=conflict.CanMove,ForeColor=ValtarenDesign.Design.Text
            };
            // When neither option is possible the panel is hidden and the row can never be
            // decided, which holds Ready false.
            var choices=new FlowLayoutPanel{
                AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Top,
                Visible=conflict.CanMove||conflict.KeepPossible
            };
            choices.Controls.Add(row.Valtaren);
            choices.Controls.Add(row.Keep);
            panel.Controls.Add(choices);
            row.Result=TextLabel("",ValtarenDesign.Design.TextSecondary);
            AddDetail(panel,row.Result);
            // Starts hidden; UpdateChoices shows it only while VALTAREN is chosen and the conflict
            // requires the whole package.
            row.Whole=new CheckBox{
                Text=Texts.Get(language,"conflictConfirmWhole"),
                AutoSize=true,ForeColor=ValtarenDesign.Design.Text,Visible=false
            };
            panel.Controls.Add(row.Whole);
            // Subscribed after the initial Checked values so building the row raises no events.
            row.Keep.CheckedChanged+=UpdateChoices;
            row.Valtaren.CheckedChanged+=UpdateChoices;
            row.Whole.CheckedChanged+=UpdateChoices;
            rows.Add(row);
        }

        private string Features(ModConflicts.Conflict conflict) {
            return string.Join(", ",conflict.Features.Select(code => Texts.Get(language,"feature."+code)));
        }

        private void UpdateChoices(object sender,EventArgs e) {
            var ready=true;
            foreach(var row in rows) {
                var conflict=row.Conflict;
                var archives=row.Valtaren.Checked&&conflict.RequiresWhole;
                row.Whole.Visible=archives;
                // Clearing a hidden confirmation keeps an old tick from counting when VALTAREN is
                // chosen again; the change re-enters this method, which recomputes the same state.
                if(!archives&&row.Whole.Checked) row.Whole.Checked=false;
                if(!conflict.CanMove&&!conflict.KeepPossible) {
                    row.Result.Text=Texts.Get(language,"conflictNoHash");
                } else if(row.Keep.Checked) {
                    row.Result.Text=Texts.Get(language,"conflictKeepLoose",Features(conflict));
                } else {
                    if(archives) {
                        // No other mods and a readable package give the plain package text;
                        // otherwise the count is shown, or a question mark when unreadable, plus a
                        // scripts note when Scripts is set.
                        row.Result.Text=conflict.Others==0 && !conflict.Unchecked
                            ?Texts.Get(language,"conflictValtarenPackage")
                            :Texts.Format(language,"conflictValtarenWhole",
                                conflict.Unchecked?"?":conflict.Others.ToString(),
                                conflict.Scripts?Texts.Get(language,"conflictScripts"):"");
                    } else {
                        row.Result.Text=Texts.Get(language,
                            "conflictValtarenPrecise",ModConflicts.Disabled);
                    }
                    // Appends why keeping is unavailable, testing Unchecked before Loose.
                    if(!conflict.KeepPossible) row.Result.Text+="\n"+Texts.Get(language,
                        conflict.Unchecked?"conflictKeepUnreadable":
                        conflict.Loose?"conflictKeepRequired":"conflictKeepBlocked");
                }
                // Keep decides at once; VALTAREN also needs the whole-package confirmation, but only
                // when archives is true.
                var decided=row.Keep.Checked||(row.Valtaren.Checked&&(!archives||row.Whole.Checked));
                // Undecided rows show their text in TextDown.
                row.Result.ForeColor=decided?ValtarenDesign.Design.TextSecondary:ValtarenDesign.Design.TextDown;
                ready=ready&&decided;
            }
            Ready=ready;
            if(Changed!=null) Changed(this,EventArgs.Empty);
        }

        private void AddDetail(Control parent,Label label) {
            // Default wrap width until Fit replaces it.
            label.MaximumSize=new Size(540,0);
            parent.Controls.Add(label);
            details.Add(label);
        }

        /// <summary>
        /// Transparent back colour lets the surface of the parent row show behind the text.
        /// </summary>
        internal static Label TextLabel(string text,Color color) {
            return new Label{
                Text=text,AutoSize=true,ForeColor=color,BackColor=Color.Transparent,
                UseCompatibleTextRendering=true,Margin=new Padding(0,3,0,3)
            };
        }

        /// <summary>
        /// Ties one conflict to its controls; Result is rewritten on every recompute.
        /// </summary>
        private sealed class Row {
            internal ModConflicts.Conflict Conflict;
            internal RadioButton Keep;
            internal RadioButton Valtaren;
            internal CheckBox Whole;
            internal Label Result;
        }
    }
}
