/*
 * Adds a structure-management submenu to the window's existing menu and implements its note and
 * image actions. Each action reads the current tab's content from the editor, has the user pick an
 * item and an action in a StructureManagerDialog, builds a changed DocumentContent through model
 * helpers, and passes the before and after content to CommitStructure. CommitStructure validates
 * the new content, lists images that disappear, asks for confirmation in an EditorReview, and only
 * then applies the result through ChangeModel.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text;using System.Text.Json;using System.Windows;using System.Windows.Controls;using Microsoft.Win32;using Talbelix.Documenti.Core;

namespace Talbelix.Documenti.Windows;
public partial class MainWindow
{
  private void InitializeStructureEditing()
  {
    // If the window content is not a DockPanel holding a Menu, the submenu is simply never added.
    if (Content is not DockPanel p || p.Children.OfType<Menu>().FirstOrDefault() is not Menu menu) return;
    // Headers are compared with underscores removed, so access-key markers don't affect the match;
    // "Strumenti" is used only when no "Inserisci" item exists.
    var insert=menu.Items.OfType<MenuItem>().FirstOrDefault(i=>(i.Header?.ToString()??"").Replace("_","")=="Inserisci")
              ?? menu.Items.OfType<MenuItem>().FirstOrDefault(i=>(i.Header?.ToString()??"").Replace("_","")=="Strumenti");
    if (insert is null) return;
    var manage=new MenuItem{Header="_Gestisci struttura…"}; insert.Items.Add(manage);
    // Local helper: each added item's Click runs the given action.
    void Add(string h,Action a){var m=new MenuItem{Header=h};m.Click+=delegate{a();};manage.Items.Add(m);}
    Add("_Note e rimandi…",ManageStructureNotes);
    Add("_Immagini e descrizioni…",ManageStructureImages);
    Add("_Tabelle…",ManageStructureTables);
    Add("_Segnalibri…",ManageStructureBookmarks);
    Add("_Collegamenti…",ManageStructureLinks);
  }
  /// <summary>
  /// Returns null when the list is empty (after showing a notice) or the user cancels; otherwise
  /// callers read SelectedIndex and ActionIndex, the latter counting positions in actions.
  /// </summary>
  private StructureManagerDialog? PickStructure(string title,string[] labels,params string[] actions)
  {
    if(labels.Length==0){new EditorReview(title,"Il documento non contiene elementi di questo tipo.",false){Owner=this}.ShowDialog();return null;}
    var d=new StructureManagerDialog(title,labels,actions){Owner=this};return d.ShowDialog()==true?d:null;
  }
  private void CommitStructure(string title,DocumentContent before,DocumentContent after,string details)
  {
    // Sync runs before validation so the tab model matches what is on screen.
    var state=Current; if(state is null)return; string snapshot=JsonSerializer.Serialize(before); Sync();
    // The new content is validated before the review is shown, and again inside ChangeModel.
    DocumentModel.Validate(after);
    // Images whose Id is in before but not in after, with null lists treated as empty; for
    // example, before A and B with after A lists only B.
    var dropped=(before.Images??Array.Empty<DocumentImage>()).Where(i=>!(after.Images??Array.Empty<DocumentImage>()).Any(j=>j.Id==i.Id)).ToArray();
    string info=details+(dropped.Length==0?"":"\n\nImmagini rimosse dalla copia perché eliminate o rimaste senza riferimenti: "+string.Join("; ",dropped.Select(i=>$"{i.Id}. {i.AltText}")))+"\n\nLa modifica viene aperta in una nuova copia. Il documento originale resta aperto.";
    // Cancelling leaves the document untouched; the second Sync refreshes the model from the
    // editor after the modal review closes, just before ChangeModel replaces it.
    if(new EditorReview(title,info,true){Owner=this}.ShowDialog()!=true) return; Sync();
    ChangeModel(x=>{DocumentModel.Validate(after);return after;});
  }
  // Takes the editor's current text into the tab's model, so the model the structure edit starts from is the one on screen.
  private void Sync(){if(Current is {} state)state.Model=GetContent(state);}
  private void ManageStructureNotes()
  {
    // GetContent is used rather than the stored model, so the list reflects current editor text.
    var state=Current; if(state is null)return; var c=GetContent(state); var notes=(c.Notes??[]).ToArray();
    // Each label shows the id, the note kind, the original mark (preferred over the original
    // number when both exist) and the note text; action 0 edits, action 1 removes.
    var d=PickStructure("Gestisci note",notes.Select(n=>$"{n.Id}. {(n.Endnote?"Nota finale":"Nota a piè di pagina")}." + (n.OriginalMark is not null?" Richiamo originale " +n.OriginalMark+"." : n.OriginalNumber is not null?" Numero originale "+n.OriginalNumber+"." : "")+" " + string.Join(" ",n.Paragraphs.Select(p=>p.Text))).ToArray(),"_Modifica contenuto e tipo","_Rimuovi nota e rimandi");if(d is null)return;
    // SelectedIndex maps straight into notes because the labels were built from the same array in
    // the same order.
    var note=notes[d.SelectedIndex];if(d.ActionIndex==1){var after=StructureEditingModel.RemoveNote(c,note.Id);CommitStructure("Rimuovi nota nella copia",c,after,$"Nota da rimuovere: {note.Id}\n"+string.Join("\n",note.Paragraphs.Select(p=>p.Text))+"\n\nI rimandi vengono rimossi da testo, celle e altre note, conservando il testo di ogni sequenza.");return;}
    // The selection is captured before the editor opens and handed to Replace together with the
    // edited paragraphs and type.
    var original=DocumentNoteEditing.Select(c,note.Id);var ed=new RichNoteEditorDialog(c,note.Id){Owner=this};if(ed.ShowDialog()!=true)return;
    var changed=DocumentNoteEditing.Replace(c,original,ed.Paragraphs,ed.Endnote);CommitStructure("Verifica modifica nota",c,changed,$"TESTO PRECEDENTE\n"+string.Join("\n",note.Paragraphs.Select(p=>p.Text))+"\n\nNUOVO TESTO\n"+string.Join("\n",ed.Paragraphs.Select(p=>p.Text))+$"\n\nTipo: {(ed.Endnote?"nota finale":"nota a piè di pagina")}. La formattazione e gli oggetti conservati nell'editor restano nella copia. Il tipo della nota e il testo vengono applicati insieme.");
  }
  private void ManageStructureImages()
  {
    var state=Current;if(state is null)return;var c=GetContent(state);var images=(c.Images??[]).ToArray();
    // Ids of images referenced by any run in the paragraphs returned by
    // StructureEditingModel.Paragraphs; this set only affects the label text.
    HashSet<string> references=StructureEditingModel.Paragraphs(c).SelectMany(p=>p.Paragraph.Runs??Array.Empty<InlineSpan>()).Where(r=>r.ImageId!=null).Select(r=>r.ImageId!).ToHashSet();
    // An image counts as placed when its anchor index is non-negative or a run references it.
    var d=PickStructure("Gestisci immagini",images.Select(i=>$"{i.Id}. {i.AltText}. {i.Width} per {i.Height} pixel. {i.Data.Length} byte. {(i.AnchorParagraphIndex>=0||references.Contains(i.Id)?"Con posizione nel documento.":"Allegato senza riferimento, disponibile in questo elenco.")}").ToArray(),"_Modifica descrizione e dimensioni","_Estrai file originale…","_Rimuovi immagine e riferimenti");if(d is null)return;
    var image=images[d.SelectedIndex];
    // Extension comes from the media type, with .bin for any other type; the bytes are written as
    // they are and the model is not changed.
    if(d.ActionIndex==1){string ext=image.MediaType switch{"image/png"=>".png","image/jpeg"=>".jpg","image/gif"=>".gif","image/bmp"=>".bmp","image/tiff"=>".tif",_=>".bin"};var save=new SaveFileDialog{Title="Estrai i byte originali dell'immagine",FileName="Immagine"+ext,DefaultExt=ext,AddExtension=true,OverwritePrompt=true,Filter="File immagine|*"+ext};if(save.ShowDialog(this)==true){BrailleToolControls.Save(save.FileName,image.Data);SetStatus("Immagine estratta senza modifiche ai byte. Il documento resta invariato.");}return;}
    if(d.ActionIndex==2){CommitStructure("Rimuovi immagine nella copia",c,StructureEditingModel.RemoveImage(c,image.Id),$"Immagine da rimuovere: {image.Id}. {image.AltText}.\nVengono rimossi l'allegato e i riferimenti in paragrafi, celle e note, conservando l'eventuale testo delle sequenze.");return;}
    // Current dimensions are shown in the current culture's number format.
    var ed=new EditorForm("Proprietà immagine",("alt","Descrizione accessibile",image.AltText),("width","Larghezza in pixel",image.Width.ToString(System.Globalization.CultureInfo.CurrentCulture)),("height","Altezza in pixel",image.Height.ToString(System.Globalization.CultureInfo.CurrentCulture))){Owner=this};if(ed.ShowDialog()!=true)return;
    // Number receives 1 and 100000 as the bounds for both width and height.
    CommitStructure("Verifica proprietà immagine",c,StructureEditingModel.UpdateImage(c,image.Id,ed["alt"],Number(ed["width"],1,100000),Number(ed["height"],1,100000)),$"Immagine {image.Id}.\nDescrizione precedente: {image.AltText}.\nNuova descrizione: {ed["alt"]}.\nDimensioni nuove: {ed["width"]} per {ed["height"]} pixel. I byte originali restano invariati.");
  }
}
