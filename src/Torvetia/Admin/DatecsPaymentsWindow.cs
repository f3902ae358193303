/*
 * A WPF dialog that reads the names and type codes of the six payment-method slots (0–5) from a
 * Datecs fiscal device, lets the user edit them, and writes back only the values that changed. It
 * also lets the user give three roles to slots and stores those slot numbers in the "Hardware"
 * settings section. A read runs when the window loads and again after every write. Change markers,
 * the default scheme and writing all wait for a completed read, which the valuesRead flag tracks.
 * Each device operation opens a new device from the factory and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Printing;
using Torvetia.Fiscal;
using Torvetia.Fiscal.Datecs;
using Torvetia.Core.Abstractions;

namespace Torvetia.Admin
{
    public sealed class DatecsPaymentsWindow : Window
    {
        public const string CreditName = "СТОКОВ КРЕДИТ";
        private readonly Func<IFiscalDevice> deviceFactory;
        private readonly ISettingsRepository settingsRepository;
        /// <summary>
        /// False while no read has finished or while Read is filling the rows, so Mark ignores
        /// those programmatic changes and Write and DefaultMode refuse to run.
        /// </summary>
        private bool valuesRead;
        private readonly List<PaymentRow> paymentRows = new List<PaymentRow>();
        private readonly TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        /// <summary>
        /// The position in this array is the type code read from and written to the device, so slot
        /// codes 0–10 map to these 11 entries.
        /// </summary>
        private static readonly string[] typeNames = new[] { "Не заменять", "Налични", "Електр.3", "КРЕДИТ", "КП", "Инкасация", "Track 2", "Интервал", "АРО", "Bin Inf", "Description" };
        /// <summary>
        /// The position in this array is the role: 1, 2 and 3 are the roles that Check collects and
        /// saves, and 0 means no role.
        /// </summary>
        private static readonly string[] choiceNames = new[] { "Не се печата", "Печата се", "SAFE SESAME", "КРЕДИТ" };
        public DatecsPaymentsWindow(Func<IFiscalDevice> buildDevice, ISettingsRepository settings)
        {
            deviceFactory = buildDevice; settingsRepository = settings; Title = "Плащания / К-Г-П"; Width = 760; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            var stack = new StackPanel {Margin=new Thickness(16)}; stack.Children.Add(new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10),Text="Read example: PS:49 (7.4.40) / PS:48 (7.4.50); PR:92,TY:0,J:0 (7.4.2); PK:E (7.4.39). Име до 16 true chars; type 50/51 params are separate."});
            var grid = new Grid(); foreach (var w in new double[]{50,170,220,150,110}) grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(w)}); grid.RowDefinitions.Add(new RowDefinition());
            string[] headers={"#","SAFE SESAME","СТОКОВ КРЕДИТ","КСУПII-КАРТА",""};
            for(int i=0;i<headers.Length;i++){var h=new TextBlock{Text=headers[i],FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,8,6)};Grid.SetColumn(h,i);grid.Children.Add(h);}
            // Each role starts from its stored slot number or from its fallback. For example, a
            // stored "7" is out of 0–5, so the credit role falls back to slot 4.
            int incomeIndex=Find("SaleTypeTurnon",2), creditIndex=Find("CreditTicketType",4), outputIndex=Find("SaleIsFiscal",1);
            for(int r=0;r<=5;r++){
                grid.RowDefinitions.Add(new RowDefinition());
                var row=new PaymentRow{Index=r};
                var ix=new TextBlock{Text=r.ToString(),VerticalAlignment=VerticalAlignment.Center};
                row.valueInput=new TextBox{MaxLength=16,Margin=new Thickness(0,2,8,2),IsEnabled=false};
                row.typeCombo=new ComboBox{ItemsSource=typeNames,Margin=new Thickness(0,2,8,2),IsEnabled=false};
                // Slot 0 is only ever offered the no-role entry, and its role box stays disabled.
                row.choiceCombo=new ComboBox{ItemsSource=r==0?new[]{"Не се печата"}:choiceNames,Margin=new Thickness(0,2,8,2),IsEnabled=r!=0};
                // If several roles point at the same slot, the role with choice 3 wins, then
                // choice 1, then choice 2.
                row.choiceCombo.SelectedIndex=r==0?0:r==outputIndex?3:r==incomeIndex?1:r==creditIndex?2:0;
                row.stateLabel=new TextBlock{VerticalAlignment=VerticalAlignment.Center,Foreground=Brushes.DimGray};
                // Edits to the name or the type update the row's change marker. Role changes
                // don't, because roles are never written to the device.
                row.valueInput.TextChanged+=(_,__)=>Mark(row); row.typeCombo.SelectionChanged+=(_,__)=>Mark(row);
                UIElement[] cells={ix,row.valueInput,row.typeCombo,row.choiceCombo,row.stateLabel};
                for(int c=0;c<cells.Length;c++){Grid.SetRow(cells[c],r+1);Grid.SetColumn(cells[c],c);grid.Children.Add(cells[c]);}
                paymentRows.Add(row);
            }
            stack.Children.Add(grid);stack.Children.Add(statusText);
            var buttons=new WrapPanel{Margin=new Thickness(0,14,0,0)};
            buttons.Children.Add(ControlFactory.CreateButton("ЧЕТИ ОТ ФУРМАТА",(_,__)=>Read(),true));
            buttons.Children.Add(ControlFactory.CreateButton("БРОЙКИ по примера",(_,__)=>DefaultMode(),false));
            buttons.Children.Add(ControlFactory.CreateButton("ЗАПИШИ ПРОМЕНЕНИТЕ",(_,__)=>Write(),false));
            buttons.Children.Add(ControlFactory.CreateButton("RESET + парам.",(_,__)=>{if(Check())Close();},false));
            buttons.Children.Add(new Button{Content="Затвори",IsCancel=true,Padding=new Thickness(12,4,12,4),MinHeight=32});
            stack.Children.Add(buttons);Content=stack;Loaded+=(_,__)=>Read();
        }
        /// <summary>
        /// Returns the fallback when the setting is missing, can't be parsed, or lies outside 0–5.
        /// </summary>
        private int Find(string key,int fallback){int i;return int.TryParse(settingsRepository.Get("Hardware",key,fallback.ToString()),out i)&&i>=0&&i<=5?i:fallback;}
        private void Say(string s,bool bad=false){statusText.Text=s;statusText.Foreground=bad?Brushes.Firebrick:Brushes.DarkGreen;}
        /// <summary>
        /// A row counts as changed when its trimmed name or its selected type code differs from the
        /// last values read. A null saved value compares as an empty string.
        /// </summary>
        private void Mark(PaymentRow r){if(!valuesRead)return;bool changed=r.valueInput.Text.Trim()!=(r.savedValue?? "")||Selected(r)!=(r.savedCode?? "");r.stateLabel.Text=changed?"Промяна":"";r.stateLabel.Foreground=changed?Brushes.DarkOrange:Brushes.DimGray;}
        private static string Selected(PaymentRow r){return r.typeCombo.SelectedIndex<0?"":r.typeCombo.SelectedIndex.ToString();}
        /// <summary>
        /// The wait cursor is restored and the device disposed even when the factory returns a
        /// device of another type or the work throws. The exception still reaches the caller.
        /// </summary>
        private void Device(Action<DatecsXFiscalDevice> work){IFiscalDevice dev=null;Cursor=Cursors.Wait;try{dev=deviceFactory();DatecsXFiscalDevice d=dev as DatecsXFiscalDevice;if(d==null)throw new InvalidOperationException("Свържете принтера първо.");work(d);}finally{Cursor=null;if(dev!=null)dev.Dispose();}}
        /// <summary>
        /// Inputs are enabled only for slots 1–5, and a saved code outside 0–10 leaves the type box
        /// empty. After the read, the first slot with role 3 whose saved type code is "4" triggers
        /// a warning in place of the normal status message.
        /// </summary>
        private void Read(){try{Device(d=>{valuesRead=false;foreach(PaymentRow r in paymentRows){r.savedValue=d.ReadPaymentParam("CustomName",r.Index);r.savedCode=d.ReadPaymentParam("CustomType",r.Index);r.valueInput.Text=r.savedValue;int i;r.typeCombo.SelectedIndex=int.TryParse(r.savedCode,out i)&&i>=0&&i<=10?i:-1;r.valueInput.IsEnabled=r.typeCombo.IsEnabled=r.Index!=0;r.stateLabel.Text="";}valuesRead=true;});PaymentRow cr=paymentRows.FirstOrDefault(r=>r.choiceCombo.SelectedIndex==3&&r.Index!=0);if(cr!=null&&cr.savedCode=="4")Say("В метод "+cr.Index+" е настроено "+cr.savedValue+". За да броят като ПРИХОД, направете ВНЕСЕНИЕ/ИЗНЕСЕНИЕ, не теглене с типа по-горе.",true);else Say("Прочетено. Бройката е конфигурация на касовия апарат, не на тази програма.");}catch(Exception ex){Say("Четене неуспешно: "+ex.Message,true);}}
        /// <summary>
        /// Role 3 is first cleared from every other slot so that only slot 1 keeps it. Nothing
        /// reaches the device until Write is pressed.
        /// </summary>
        private void DefaultMode(){if(!valuesRead){Say("Първо прочетете текущите стойности.",true);return;}foreach(PaymentRow r in paymentRows.Where(r=>r.Index!=0&&r.choiceCombo.SelectedIndex==3))r.choiceCombo.SelectedIndex=0;PaymentRow pri=paymentRows[1];pri.valueInput.Text="НАЛИЧНИ";pri.typeCombo.SelectedIndex=1;pri.choiceCombo.SelectedIndex=3;Say("Препоръчана схема: 1 Налични ПРИХОД, 2 SAFE SESAME невброен, 3 СТОКОВ КРЕДИТ ПРИХОД, 4 КСУПII-КАРТА невброен. Проверете и натиснете Запиши.");}
        /// <summary>
        /// Slot 0 is never written, and each changed row sends only the field that differs. After a
        /// successful write the values are read again. The success text replaces Read's message
        /// only when Read did not show an error or a warning.
        /// </summary>
        private void Write(){var rows=paymentRows.Where(r=>r.Index!=0&&(r.valueInput.Text.Trim()!=(r.savedValue?? "")||Selected(r)!=(r.savedCode?? ""))).ToList();if(!valuesRead){Say("Първо прочетете текущите стойности.",true);return;}if(rows.Count==0){Say("Няма методи за плащане за промяна.");return;}if(rows.Any(r=>r.valueInput.Text.Trim().Length==0||r.typeCombo.SelectedIndex<0)){Say("Всеки ред трябва да има име и вид.",true);return;}string list=string.Join(", ",rows.Select(r=>r.Index+":"+r.savedValue+"/"+r.savedCode+"->"+r.valueInput.Text.Trim()+"/"+Selected(r)));if(MessageBox.Show(this,"Запис в апарата?\n"+list,"Плащания",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return;try{Device(d=>{foreach(PaymentRow r in rows){if(r.valueInput.Text.Trim()!=(r.savedValue?? ""))d.WritePaymentParam("CustomName",r.Index,r.valueInput.Text.Trim());if(Selected(r)!=(r.savedCode?? ""))d.WritePaymentParam("CustomType",r.Index,Selected(r));}});Read();if(statusText.Foreground!=Brushes.Firebrick)Say("Записано и прочетено. Не се запишаха броячи; при нужда използвайте официален фискален ревизор.");}catch(Exception ex){if((ex.Message??"").Contains("not supported"))Say("Апаратът захранва само предна линия. Цифри, Bin, Description и типовете 50/51 са на задна линия.",true);else Say("Фискалната памет отказа записа: "+ex.Message+" Не е записано успешно.",true);}}
        /// <summary>
        /// Saves only if each of roles 1, 2 and 3 belongs to exactly one slot from 1 to 5. Because
        /// a row's Index equals its list position, paymentRows[outputIndex] is that slot. The
        /// caller closes the window only when this returns true.
        /// </summary>
        private bool Check(){int incomeIndex=-1,creditIndex=-1,outputIndex=-1; foreach(PaymentRow r in paymentRows.Where(r=>r.Index!=0)){if(r.choiceCombo.SelectedIndex==1){if(incomeIndex>=0)return Bad("Само едно плащане може да е Невброи служебно внасяне/изнасяне.");incomeIndex=r.Index;}if(r.choiceCombo.SelectedIndex==2){if(creditIndex>=0)return Bad("Само един метод може да е КРЕДИТ.");creditIndex=r.Index;}if(r.choiceCombo.SelectedIndex==3){if(outputIndex>=0)return Bad("Само едно плащане може да е Невброен ИЗХОДЕН ордер.");outputIndex=r.Index;}}if(incomeIndex<0||creditIndex<0||outputIndex<0){Say("Задължителни схеми: службен приход/разход, КРЕДИТ и изходен ордер.",true);return false;}if(valuesRead&&paymentRows[outputIndex].savedCode=="4"&&MessageBox.Show(this,"Изходен ордер е метод "+outputIndex+", не \"КРЕДИТ\". Апаратът ще откаже такъв въпрос при теглене. Потвърждавате въпреки това?","Плащания",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return false;settingsRepository.Set("Hardware","SaleTypeTurnon",incomeIndex.ToString());settingsRepository.Set("Hardware","CreditTicketType",creditIndex.ToString());settingsRepository.Set("Hardware","SaleIsFiscal",outputIndex.ToString());return true;}
        /// <summary>
        /// Shows the reason as an error and returns false, so a validation failure in Check can
        /// show its message and stop saving in one statement.
        /// </summary>
        private bool Bad(string s){Say("Бройките не се запазиха: "+s,true);return false;}
        /// <summary>
        /// Holds one slot's controls together with the name and type code last read for it. Index
        /// matches the slot number and the row's position in paymentRows.
        /// </summary>
        private sealed class PaymentRow{public int Index;public string savedValue,savedCode;public TextBox valueInput;public ComboBox typeCombo,choiceCombo;public TextBlock stateLabel;}
    }
}
