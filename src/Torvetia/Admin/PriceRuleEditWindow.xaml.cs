/*
 * A WPF dialog for editing one price rule. The constructor copies the rule's fields into the form
 * controls and splits its terms into included and exception lists. The term buttons edit only
 * those lists. OnSave validates the inputs, writes them back onto the same rule object, then saves
 * it through the repository. On success it sets DialogResult so the caller sees true.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Windows;
using System.Windows.Controls; using Torvetia.Core.Models; using Torvetia.Core.Services; using Torvetia.Core.Services.Licensing; using Torvetia.Data;
namespace Torvetia.Admin {
public partial class PriceRuleEditWindow : Window {
/// <summary>
/// editedRule is the caller's rule, or a new one when none was passed. It is changed in place, so
/// the caller's object carries the edits.
/// </summary>
private readonly PriceRuleRepository ruleRepository; private readonly AdminRepository adminRepository; private readonly User currentUser; private readonly PriceRule editedRule;

public PriceRuleEditWindow(PriceRuleRepository rules, AdminRepository admin, User user, PriceRule rule) {
InitializeComponent(); ruleRepository=rules; adminRepository=admin; currentUser=user; editedRule=rule ?? new PriceRule();
nameBox.Text=editedRule.Name ?? string.Empty; priorityBox.Text=editedRule.Priority.ToString(); activeCheck.IsChecked=editedRule.IsActive; stopFurtherCheck.IsChecked=editedRule.StopFurther;
// ActionKind is clamped into the five combo entries 0–4. Any scope other than 1 shows as entry 0.
noteBox.Text=editedRule.Note ?? string.Empty; actionKindBox.SelectedIndex=Math.Max(0, Math.Min(4, editedRule.ActionKind)); scopeBox.SelectedIndex=editedRule.ActionScope==1 ? 1 : 0;
actionTextBox.Text=editedRule.ActionText ?? string.Empty; valueBox.Text=ActionValueToText(editedRule.ActionKind, editedRule.ActionValue); validFromBox.SelectedDate=ParseDate(editedRule.ValidFrom); validToBox.SelectedDate=ParseDate(editedRule.ValidTo);
// Bit i of DaysOfWeek maps to dayCheck(i+1). For example, a mask of 5 (bits 0 and 2) ticks
// dayCheck1 and dayCheck3.
timeFromBox.Text=editedRule.TimeFrom ?? string.Empty; timeToBox.Text=editedRule.TimeTo ?? string.Empty; var days=new[] {dayCheck1,dayCheck2,dayCheck3,dayCheck4,dayCheck5,dayCheck6,dayCheck7}; for (var i=0;i<7;i++) days[i].IsChecked=(editedRule.DaysOfWeek & (1<<i)) != 0;
// The IsException flag decides which list a term goes to. Each term is wrapped with its display
// text.
foreach (var term in editedRule.Terms) (term.IsException ? exceptionTermsList : includedTermsList).Items.Add(new TermRow {Term=term, Text=DescribeTerm(term)});
// OnKindChanged is called directly so the value, scope and text controls match the loaded kind
// from the start.
Title=editedRule.Id==0 ? "Нов ценови ред" : "Промяна на ред: " + editedRule.Name; OnKindChanged(null, null); Loaded+=(s,e)=>nameBox.Focus(); }

/// <summary>
/// Only an exact invariant yyyy-MM-dd string gives a date. Empty or any other text leaves the
/// picker blank.
/// </summary>
private static DateTime? ParseDate(string s) { return!string.IsNullOrEmpty(s)&&DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null; }

/// <summary>
/// Values are stored in hundredths. For a stored 550, kind 0 (percent) shows "5.5" and kinds 1 and
/// 2 (money) show "5.50". Other kinds take no number.
/// </summary>
private static string ActionValueToText(int kind, long value) { if(kind == 0) return (value / 100m).ToString("0.##", CultureInfo.InvariantCulture); if(kind == 1 || kind == 2) return (value / 100m).ToString("0.00", CultureInfo.InvariantCulture); return string.Empty; }

private string DescribeTerm(PriceRuleTerm term) { return PriceRuleEngine.DescribeTerm(term, describeTarget); }

/// <summary>
/// Turns a term's target id into readable text based on the term kind. A missing id gives a dash.
/// An unknown kind, a target that is not found, or any exception from the repository gives the
/// generic "#id" text.
/// </summary>
private string describeTarget(int kind, int? id) {
if(!id.HasValue) return "—"; try { switch((PriceRuleTermKind)kind) { case PriceRuleTermKind.Item: case PriceRuleTermKind.DocContainsItem: var item=adminRepository.GetItem(id.Value); return item != null ? item.Code + " " + item.Name : "Обект #" + id.ToString(); case PriceRuleTermKind.ItemGroup: case PriceRuleTermKind.DocContainsGroup: var group=adminRepository.Groups(1).FirstOrDefault(g => g.Id==id.Value); return group != null ? group.Name : "Обект #" + id.ToString(); case PriceRuleTermKind.Partner: var partner=adminRepository.Partners(string.Empty).FirstOrDefault(p => p.Id==id.Value); return partner != null ? partner.Name : "Обект #" + id.ToString(); case PriceRuleTermKind.PartnerGroup: return "Група контрагенти #" + id.ToString(); case PriceRuleTermKind.User: var u=adminRepository.Users().FirstOrDefault(x => x.Id==id.Value); return u != null ? u.DisplayName : "Обект #" + id.ToString(); } } catch(Exception) {} return "Обект #" + id.ToString(); }

private void OnKindChanged(object sender, SelectionChangedEventArgs e) {
// The guard covers calls made while valueLabel is still null. Kinds 0–2 take a number, only kind 1
// shows the scope choice, and kinds 3 and up show the free-text field.
if(valueLabel == null) return; var kind=actionKindBox.SelectedIndex; var takesNumber=kind <= 2; var showsScope=kind == 1; valueLabel.Text=kind==0 ? "Процент (напр. 5 — намаляване с 5%)" : kind == 2 ? "Сума в лв. без ДДС" : kind == 1 ? "Цена в лв. без ДДС" : string.Empty; valueLabel.Visibility=valueBox.Visibility=takesNumber ? Visibility.Visible : Visibility.Collapsed;
scopeLabel.Visibility=scopeBox.Visibility=showsScope ? Visibility.Visible : Visibility.Collapsed; actionTextLabel.Visibility=actionTextBox.Visibility=kind >= 3 ? Visibility.Visible : Visibility.Collapsed; }

private void OnAddTerm(object sender, RoutedEventArgs e) { addTerm(includedTermsList, false); }
private void OnAddException(object sender, RoutedEventArgs e) { addTerm(exceptionTermsList, true); }
/// <summary>
/// IsException is set from the list being added to, whatever the dialog returned. This keeps the
/// flag consistent with where the term is shown and how it is reloaded.
/// </summary>
private void addTerm(ListBox list, bool isException) { var dialog=new PriceRuleTermWindow(adminRepository, isException) { Owner=this }; if(dialog.ShowDialog() != true || dialog.Term == null) return; dialog.Term.IsException=isException; list.Items.Add(new TermRow { Term=dialog.Term, Text=DescribeTerm(dialog.Term) }); }
private void OnRemoveTerm(object sender, RoutedEventArgs e) { if(includedTermsList.SelectedItem != null) includedTermsList.Items.Remove(includedTermsList.SelectedItem); }
private void OnRemoveException(object sender, RoutedEventArgs e) { if(exceptionTermsList.SelectedItem != null) exceptionTermsList.Items.Remove(exceptionTermsList.SelectedItem); }

private void OnSave(object sender, RoutedEventArgs e) {
if(nameBox.Text.Trim().Length == 0 || !int.TryParse(priorityBox.Text.Trim(), out var priority)) { MessageBox.Show("Попълнете наименование и приоритет.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
// Kinds 0–2 need a positive number, and a percent may not exceed 100. The number is stored in
// hundredths, so 5.5 becomes 550. Kinds 3 and up store 0.
var kind=actionKindBox.SelectedIndex; long actionValue=0; if(kind <= 2) { if(!Calc.TryParse(valueBox.Text, out var numberValue) || numberValue <= 0) { MessageBox.Show("Въведеното число е невалидно.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); return; } if(kind == 0 && numberValue > 100) { MessageBox.Show("Процентът не може да е над 100.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); return; } actionValue=(long)Math.Round(numberValue * 100); }
// Each time must be blank or hours:minutes, and both must be blank or both filled.
if(!parseTimeOfDay(timeFromBox.Text) || !parseTimeOfDay(timeToBox.Text) || string.IsNullOrWhiteSpace(timeFromBox.Text) != string.IsNullOrWhiteSpace(timeToBox.Text)) { MessageBox.Show("Часовият интервал трябва да е в HH:mm или да бъде празен в двата края.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
// In frozen licence mode, only one rule may be active. Rules are compared by Id, so re-saving the
// single active rule still passes.
if(activeCheck.IsChecked == true && LicenseGate.IsFrozen && ruleRepository.GetActive().Any(rule => rule.Id != editedRule.Id)) { MessageBox.Show("Във Free режим може да има само един активен ценови ред. За неограничени правила: /sm – Pro лиценз.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Information); return; }
editedRule.Name=nameBox.Text.Trim(); editedRule.Priority=priority; editedRule.IsActive=activeCheck.IsChecked == true; editedRule.StopFurther=stopFurtherCheck.IsChecked == true; editedRule.Note=noteBox.Text.Trim(); editedRule.ActionKind=kind; editedRule.ActionScope=scopeBox.SelectedIndex == 1 ? 1 : 0; editedRule.ActionValue=actionValue; editedRule.ActionText=actionTextBox.Text.Trim();
editedRule.ValidFrom=validFromBox.SelectedDate.HasValue ? validFromBox.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null; editedRule.ValidTo=validToBox.SelectedDate.HasValue ? validToBox.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null; editedRule.TimeFrom=string.IsNullOrWhiteSpace(timeFromBox.Text) ? null : timeFromBox.Text.Trim(); editedRule.TimeTo=string.IsNullOrWhiteSpace(timeToBox.Text) ? null : timeToBox.Text.Trim();
// This check runs after the fields above have been written to editedRule. Returning here leaves
// those assignments in place.
var days=new[] {dayCheck1,dayCheck2,dayCheck3,dayCheck4,dayCheck5,dayCheck6,dayCheck7}; var mask=0; for (var i=0;i<7;i++) if(days[i].IsChecked == true) mask |= 1 << i; if(mask == 0) { MessageBox.Show("Отбележете поне един ден от седмицата.", "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
// Included terms come first, then exceptions. Their IsException flags keep them apart when the
// rule is loaded again.
editedRule.DaysOfWeek=mask; editedRule.Terms=includedTermsList.Items.Cast<TermRow>().Select(it => it.Term).Concat(exceptionTermsList.Items.Cast<TermRow>().Select(it => it.Term)).ToList();
// Setting DialogResult closes the dialog. If saving throws, the window stays open and shows the
// message.
try { ruleRepository.Save(editedRule, currentUser.Id); DialogResult=true; } catch(Exception ex) { MessageBox.Show("Грешка при запис: " + ex.Message, "Ценови ред", MessageBoxButton.OK, MessageBoxImage.Warning); } }

/// <summary>
/// Blank input counts as valid. Otherwise the trimmed text must match hh\:mm, so "08:30" passes and
/// "8.30" fails.
/// </summary>
private static bool parseTimeOfDay(string s) { return string.IsNullOrWhiteSpace(s) || TimeSpan.TryParseExact(s.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out _); }

/// <summary>
/// Pairs a term with the display text computed when it was added to a list.
/// </summary>
private class TermRow { public PriceRuleTerm Term { get; set; } public string Text { get; set; } }
}
}
