/*
 * Builds the opening-coordination settings dialog: it loads the settings for one model, copies the
 * settings lists into observable collections bound to the lists, and writes everything back into
 * the settings object only when the user saves or exports. The mapping editor edits one
 * OpeningFamilyMapping at a time; its fields are written back by CommitMappingEditor before any
 * switch of the selected mapping or any read of the form. Model reading and model checks go
 * through Revit external events, so the catalogue of families and parameters arrives later through
 * CatalogLoaded. Parameter combo boxes fill their drop-downs from that catalogue, filtered by the
 * configured families.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace Evdefen.Commands.Openings;

internal sealed partial class OpeningSettingsWindow : Window
{
    /// <summary>
    /// Working copies for cube families and opening families; ReloadCollections fills them with the
    /// same rule objects held by the settings, and ReadForm copies them back.
    /// </summary>
    private readonly ObservableCollection<OpeningFamilyRule> _cubes=new(),_openings=new();
    private readonly ObservableCollection<TrackedParameterRule> _tracked=new();
    private readonly ObservableCollection<OpeningFamilyMapping> _mappings=new();
    /// <summary>
    /// _editingMapping is the mapping currently shown in the mapping editor, or null when none is
    /// selected or it has just been deleted or reset.
    /// </summary>
    private readonly string _modelKey,_modelTitle; private OpeningModelCatalog _catalog; private OpeningCoordinationSettings _settings; private OpeningFamilyMapping _editingMapping;
    private readonly OpeningCatalogExternalEventHandler _catalogHandler;
    private readonly ExternalEvent _catalogEvent;
    private readonly OpeningModelCheckExternalEventHandler _modelCheckHandler;
    private readonly ExternalEvent _modelCheckEvent;
    /// <summary>
    /// Set while ApplyMappingFields writes the scheme text, so the scheme SelectionChanged handler
    /// does not treat that write as a user change.
    /// </summary>
    private bool _applyingMapping;
    public OpeningSettingsWindow(string modelKey,string modelTitle,OpeningModelCatalog catalog)
    {
        InitializeComponent();
        _modelKey=modelKey;_modelTitle=modelTitle;_catalog=catalog??new OpeningModelCatalog();
        // Collections are filled before the ItemsSource bindings below so the lists show the
        // loaded rules immediately.
        _settings=OpeningSettingsProfiles.LoadForModel(modelKey); ReloadCollections();
        _cubeList.ItemsSource=_cubes;_openingList.ItemsSource=_openings;_cubeToolsSettings.ConfigureTrackedParameters(_tracked,PickTrackedParameter);_cubeChoice.ItemsSource=_cubes;_openingChoice.ItemsSource=_openings;_mappingList.ItemsSource=_mappings;
        // The ID field lists opening-family parameters, while status and approvals list
        // cube-family parameters.
        ConfigureParameterField(_cubeId,false);
        foreach(var box in new[]{_status,_approvalAr,_approvalKr,_approvalIos}) ConfigureParameterField(box,true);
        foreach(var box in new[]{_mapCubeWidth,_mapCubeHeight,_mapCubeDepth,_mapCubeDiameter,_mapCubeOffset1,_mapCubeOffset2}) ConfigureMappingField(box,true);
        foreach(var box in new[]{_mapOpeningWidth,_mapOpeningHeight,_mapOpeningDepth,_mapOpeningDiameter,_mapOpeningOffset1,_mapOpeningOffset2}) ConfigureMappingField(box,false);
        _mappingList.SelectionChanged+=MappingSelectionChanged;
        _mapScheme.SelectionChanged+=(_,_)=>
        {
            // A user change of scheme replaces all twelve parameter names of the edited mapping
            // with that scheme's defaults and redraws the editor.
            if(_editingMapping is not null && !_applyingMapping)
            {
                _editingMapping.GeometryScheme=SchemeCode(SelectedText(_mapScheme));
                ApplySchemeParameterDefaults(_editingMapping);
                ApplyMappingFields(_editingMapping);
            }
        };
        _addCube.Click+=(_,_)=>AddFamily(_cubes,_cubeFamily,_cubeType);_addOpening.Click+=(_,_)=>AddFamily(_openings,_openingFamily,_openingType);
        _cubeFromModel.Click+=(_,_)=>AddFromModel(_cubes);_openingFromModel.Click+=(_,_)=>AddFromModel(_openings);
        _deleteCube.Click+=(_,_)=>{if(_cubeList.SelectedItem is OpeningFamilyRule r) _cubes.Remove(r);};_deleteOpening.Click+=(_,_)=>{if(_openingList.SelectedItem is OpeningFamilyRule r) _openings.Remove(r);};
        // Clearing _editingMapping before removal makes the SelectionChanged commit skip the
        // removed mapping instead of writing editor values into it.
        _addMapping.Click+=(_,_)=>AddMapping();_deleteMapping.Click+=(_,_)=>{if(_mappingList.SelectedItem is OpeningFamilyMapping m){_editingMapping=null;_mappings.Remove(m);}};
        _exportSettings.Click+=ExportClick;_importSettings.Click+=ImportClick;_resetSettings.Click+=ResetSettingsClick;_saveSettings.Click+=SaveClick;_deleteProfile.Click+=DeleteProfileClick;
        string assigned=OpeningSettingsProfiles.GetAssignedProfile(modelKey);
        // The profile list and text are set before ProfileChanged is subscribed, so this initial
        // selection does not reload the settings already loaded above.
        _profile.ItemsSource=new[] { "Общие настройки" }.Concat(OpeningSettingsProfiles.GetProfiles()).ToList();_profile.Text=string.IsNullOrWhiteSpace(assigned)?"Общие настройки":assigned;
        _profile.SelectionChanged+=ProfileChanged;
        // CatalogLoaded is passed to the handler and is called with the scanned catalogue after
        // the external event runs.
        _catalogHandler=new(CatalogLoaded);_catalogEvent=ExternalEvent.Create(_catalogHandler);
        _modelCheckHandler=new();_modelCheckEvent=ExternalEvent.Create(_modelCheckHandler);
        _scanButton.Click+=ScanModelClick;
        _checkMainModel.Click+=(_,_)=>CheckModel(OpeningModelCheckKind.MainModel);
        _checkCubeModel.Click+=(_,_)=>CheckModel(OpeningModelCheckKind.CubeModel);
        ApplyFields();
        ConfigureTutorial();
        // The external events are disposed only when the window closes, so scan and check buttons
        // stay usable for the window's lifetime.
        Closed+=(_,_)=>{_catalogEvent.Dispose();_modelCheckEvent.Dispose();};
    }

    /// <summary>
    /// Defines the guided tour: each step pairs a title and text with a target element and, for
    /// steps inside tabs, an action that selects that tab.
    /// </summary>
    private void ConfigureTutorial()
    {
        Action selectFamilies=() => _tabs.SelectedItem=_familiesTab;
        Action selectCubes=() => _tabs.SelectedItem=_cubesTab;
        Action selectParameters=() => _tabs.SelectedItem=_parametersTab;
        Action selectImport=() => _tabs.SelectedItem=_importTab;
        _tour.Configure(this,_help,[
            new("Проверка модели","Перед началом координации проверьте открытую модель. "
                + EvdefenProduct.Name + " сообщит об отсутствующих семействах или параметре ID_Кубика и предложит добавить их. "
                + "Параметр привязывается только к обобщённым моделям по экземпляру с возможностью менять значение между экземплярами групп; ничего не добавляется без подтверждения.",
                _footerActions),
            new("Профили проекта","Можно хранить несколько вариантов настроек и назначать нужный профиль текущей модели. "
                + "После редактирования обязательно нажмите «Сохранить». «Прочитать модель» собирает доступные семейства и параметры; "
                + "в больших проектах это может занять несколько минут.",_profilePanel),
            new("Семейства","Укажите используемые семейства кубиков и отверстий. Стандартные семейства уже добавлены; "
                + "здесь нужны только дополнительные проектные варианты. Их можно ввести вручную или выбрать из прочитанной модели.",
                _familiesContent,selectFamilies),
            new("Кубики, разрезы и проверки","Здесь задаются фильтры стен и перекрытий, допуски проверки и параметры разрезов. В конце — отслеживаемые параметры для сравнения снимков файла кубиков. По умолчанию добавлены статус, согласования и комментарии АР, КР и ИОС.",
                _cubeToolsSettings,
                selectCubes),
            new("Связи параметров","Настройте ID, статус, параметры согласования АР, КР и ИОС, допуски и соответствие габаритных параметров. Фильтр «Только согласованные» требует значение 1 во всех трёх выбранных параметрах кубика.",
                _parameterScroll,selectParameters),
            new("Колонки параметров","Эта галочка добавляет в таблицу «Основной модели» колонки отслеживаемых параметров. "
                + "У кубиков показываются их значения; у отверстий — значения кубика, связанного по ID. Без связи показывается прочерк.",
                _showTrackedParameters,selectParameters),
            new("Импорт, экспорт и сброс","Профиль можно выгрузить в XML и передать коллегам, импортировать обратно либо вернуть выбранный профиль к стандартным настройкам " + EvdefenProduct.Name + ".",
                _importSettingsPanel,selectImport),
            new("Сохранение","Нажмите «Сохранить», чтобы применить изменения к выбранному профилю и текущей модели.",_saveSettings)],
            _saveSettings);
    }
    /// <summary>
    /// Ignores an empty family name; an empty type is kept, and the parameter filters treat an
    /// empty type as matching every type of the family.
    /// </summary>
    private static void AddFamily(ObservableCollection<OpeningFamilyRule> source,TextBox family,TextBox type)
    {
        if(string.IsNullOrWhiteSpace(family.Text))return;source.Add(new OpeningFamilyRule{Family=family.Text.Trim(),Type=type.Text.Trim()});family.Clear();type.Clear();
    }
    private void AddMapping()
    {
        // Both a cube rule and an opening rule must be chosen; otherwise nothing is added.
        if(_cubeChoice.SelectedItem is not OpeningFamilyRule cube || _openingChoice.SelectedItem is not OpeningFamilyRule opening)return;
        var mapping=new OpeningFamilyMapping{CubeFamily=cube.Family,CubeType=cube.Type,OpeningFamily=opening.Family,OpeningType=opening.Type};
        ConfigureMappingDefaults(mapping);
        // Selecting the new mapping fires MappingSelectionChanged, which commits the previous
        // mapping and loads this one into the editor.
        _mappings.Add(mapping);_mappingList.SelectedItem=mapping;
    }
    private void AddFromModel(ObservableCollection<OpeningFamilyRule> target)
    {
        // The catalogue is empty until a model scan has completed.
        if(_catalog.Families.Count==0){MessageBox.Show(this,"Сначала нажмите «Прочитать модель».",EvdefenProduct.Name);return;}
        // Each entry is "Family<tab>Type"; the sorted set drops entries that differ only by letter
        // case.
        var values=new SortedSet<string>(_catalog.Families.Select(x=>x.Family+"\t"+x.Type),StringComparer.CurrentCultureIgnoreCase);
        var dialog=new Evdefen.UI.SelectionWindow("Выбор семейств","Ctrl/Shift — множественный выбор",values,""){Owner=this};
        // An entry is skipped when the target already holds a rule with the same family and type,
        // compared case-sensitively.
        if(dialog.ShowDialog()!=true)return;foreach(string item in dialog.SelectedItems){string[] parts=item.Split('\t');if(!target.Any(x=>x.Family==parts[0]&&x.Type==parts[1]))target.Add(new OpeningFamilyRule{Family=parts[0],Type=parts.Length>1?parts[1]:""});}
    }
    private void ScanModelClick(object sender,RoutedEventArgs e)
    { _scanButton.IsEnabled=false;_scanButton.Content="Чтение…";_catalogEvent.Raise(); }

    private void CheckModel(OpeningModelCheckKind kind)
    {
        // The check kind is stored in the handler before raising, because the handler runs later
        // when Revit processes the event.
        _modelCheckHandler.Request(kind);
        _modelCheckEvent.Raise();
    }

    private void CatalogLoaded(OpeningModelCatalog catalog)
    {
        // A null catalogue is replaced by an empty one so later filters never see null.
        _catalog=catalog??new OpeningModelCatalog();_scanButton.IsEnabled=true;_scanButton.Content="Прочитать модель";
        // The parameter count is of distinct names, so one name found on several families counts
        // once.
        MessageBox.Show(this,"Найдено семейств/типов: "+_catalog.Families.Count+"\nПараметров: "+_catalog.Parameters.Select(x=>x.Name).Distinct().Count(),EvdefenProduct.Name);
    }
    private void PickTrackedParameter()
    {
        List<OpeningFamilyRule> rules=_cubes.ToList();
        // Only parameters of configured cube families are offered; a rule with an empty type
        // accepts all types of its family, and duplicates by name, GUID and instance/type kind are
        // collapsed to one entry.
        var items=_catalog.Parameters
            .Where(x => rules.Any(r => r.Family == x.Family && (string.IsNullOrWhiteSpace(r.Type) || r.Type == x.Type)))
            .GroupBy(x => x.Name + "|" + x.Guid + "|" + x.IsType)
            .Select(x => x.First())
            .OrderBy(x => x.Name)
            .ToList();
        var dialog=new Evdefen.UI.SelectionWindow("Отслеживаемые параметры","Параметры экземпляров и типов настроенных кубиков",items,"Display"){Owner=this};
        if(dialog.ShowDialog()!=true)return;
        foreach(OpeningParameterChoice p in dialog.SelectedItems)
        {
            // A parameter already tracked with the same name and GUID is not added again.
            if(!_tracked.Any(x=>x.Name==p.Name&&x.Guid==p.Guid))_tracked.Add(new TrackedParameterRule{Name=p.Name,Guid=p.Guid});
        }
    }
    private void SaveClick(object sender,RoutedEventArgs e)
    {
        // Any exception from validation, ReadForm or saving is shown and the window stays open;
        // Close runs only after a successful save.
        try { _cubeToolsSettings.ValidateSettings(); ReadForm(); OpeningSettingsProfiles.SaveForModel(_modelKey,_modelTitle,SelectedProfile(),_settings);Close(); }
        catch(Exception ex){MessageBox.Show(this,ex.Message,EvdefenProduct.Name+" — настройки");}
    }
    private void ExportClick(object sender,RoutedEventArgs e)
    {
        try
        {
            // Export validates and reads the form like Save, but writes only the XML file and
            // leaves the profile unchanged.
            _cubeToolsSettings.ValidateSettings();
            ReadForm();
            var dialog=new Microsoft.Win32.SaveFileDialog{Filter="XML (*.xml)|*.xml",FileName="Evdefen_Настройки_отверстий.xml"};
            if(dialog.ShowDialog(this)==true)_settings.Save(dialog.FileName);
        }
        catch(Exception ex){MessageBox.Show(this,ex.Message,EvdefenProduct.Name+" — настройки");}
    }
    private void ImportClick(object sender,RoutedEventArgs e)
    { var d=new Microsoft.Win32.OpenFileDialog{Filter="XML (*.xml)|*.xml"}; if(d.ShowDialog(this)!=true)return; _settings=OpeningCoordinationSettings.Load(d.FileName);ReloadCollections();ApplyFields();MessageBox.Show(this,"Настройки импортированы. Нажмите «Сохранить», чтобы применить их к профилю.",EvdefenProduct.Name); }
    private void ResetSettingsClick(object sender,RoutedEventArgs e)
    {
        // An empty profile means the shared settings entry.
        string profile=SelectedProfile();
        string profileName=string.IsNullOrWhiteSpace(profile)?"Общие настройки":profile;
        if(MessageBox.Show(this,
            "Сбросить профиль «" + profileName + "» к стандартным настройкам " + EvdefenProduct.Name + "?\n\n"
            + "Текущие настройки этого профиля будут заменены.",
            EvdefenProduct.Name + " — сброс настроек",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
            return;
        try
        {
            // Cleared first so that clearing the mapping list during ReloadCollections does not
            // commit editor values into the discarded settings.
            _editingMapping=null;
            _settings=OpeningCoordinationSettings.CreateDefault();
            // The defaults are saved to the profile at once, unlike import, which waits for Save.
            OpeningSettingsProfiles.SaveForModel(_modelKey,_modelTitle,profile,_settings);
            ReloadCollections();
            ApplyFields();
            MessageBox.Show(this,"Профиль «" + profileName + "» сброшен к стандартным настройкам.",EvdefenProduct.Name + " — настройки");
        }
        catch(Exception ex)
        {
            MessageBox.Show(this,ex.Message,EvdefenProduct.Name + " — сброс настроек",MessageBoxButton.OK,MessageBoxImage.Error);
        }
    }

    private void ReadForm()
    {
        // Pending editor values must be written into the edited mapping before the mappings are
        // copied.
        CommitMappingEditor();
        // The settings lists are cleared and refilled from the collections, so removals in the
        // dialog take effect.
        _settings.CubeFamilies.Clear();_settings.CubeFamilies.AddRange(_cubes);_settings.OpeningFamilies.Clear();_settings.OpeningFamilies.AddRange(_openings);_settings.TrackedParameters.Clear();_settings.TrackedParameters.AddRange(_tracked);_settings.ShowTrackedParameters=_showTrackedParameters.IsChecked==true;_settings.FamilyMappings.Clear();_settings.FamilyMappings.AddRange(_mappings);
        _settings.CubeIdParameterName=ParameterName(_cubeId);_settings.StatusParameterName=ParameterName(_status);
        _settings.ApprovalArParameterName=ParameterName(_approvalAr);_settings.ApprovalKrParameterName=ParameterName(_approvalKr);
        _settings.ApprovalIosParameterName=ParameterName(_approvalIos);
        // All three approval parameters are required; the exception aborts Save or Export after
        // the lists have already been copied into _settings.
        if(string.IsNullOrWhiteSpace(_settings.ApprovalArParameterName)||string.IsNullOrWhiteSpace(_settings.ApprovalKrParameterName)||string.IsNullOrWhiteSpace(_settings.ApprovalIosParameterName))
            throw new InvalidOperationException("Укажите все три параметра согласования кубика: АР, КР и ИОС.");
        // Tolerances are parsed with the current culture, matching ApplyFields; text that does not
        // parse keeps the previous value.
        if(double.TryParse(_positionTolerance.Text,out double pos))_settings.PositionToleranceMm=pos;
        if(double.TryParse(_sizeTolerance.Text,out double size))_settings.SizeToleranceMm=size;
    }

    private void ReloadCollections()
    {
        // Adds the settings' own rule objects, so edits to an item change the settings object
        // directly, while additions and removals wait for ReadForm.
        _cubes.Clear(); foreach(var x in _settings.CubeFamilies)_cubes.Add(x); _openings.Clear(); foreach(var x in _settings.OpeningFamilies)_openings.Add(x); _tracked.Clear(); foreach(var x in _settings.TrackedParameters)_tracked.Add(x); _mappings.Clear(); foreach(var x in _settings.FamilyMappings)_mappings.Add(x);
    }

    private string SelectedProfile()
    {
        string value=_profile?.Text?.Trim()??"";
        // The shared-settings label is compared case-insensitively and mapped to an empty profile
        // name.
        return string.Equals(value,"Общие настройки",StringComparison.OrdinalIgnoreCase)?"":value;
    }

    private void ProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check skips calls that come before the named controls exist; SelectedText is
        // used because Text may still hold the old value during SelectionChanged.
        if(_cubeId==null)return; string selected=SelectedText(_profile).Trim();
        string profile=string.Equals(selected,"Общие настройки",StringComparison.OrdinalIgnoreCase)?"":selected;
        if(string.IsNullOrWhiteSpace(profile))
            _settings=OpeningCoordinationSettings.Load(null);
        else
        {
            // The profile is assigned only long enough to load its settings, then the previous
            // assignment is restored, so browsing profiles does not change which profile the model
            // uses until Save.
            string assigned=OpeningSettingsProfiles.GetAssignedProfile(_modelKey);
            OpeningSettingsProfiles.Assign(_modelKey,_modelTitle,profile);
            _settings=OpeningSettingsProfiles.LoadForModel(_modelKey);
            OpeningSettingsProfiles.Assign(_modelKey,_modelTitle,assigned);
        }
        ReloadCollections(); ApplyFields();
    }
    private void ApplyFields()
    {
        // The cube tools panel binds to the settings' CubeTools object, so its edits go straight
        // into _settings.
        _cubeToolsSettings.DataContext=_settings.CubeTools;_showTrackedParameters.IsChecked=_settings.ShowTrackedParameters;_cubeId.Text=_settings.CubeIdParameterName;_status.Text=_settings.StatusParameterName;
        _approvalAr.Text=_settings.ApprovalArParameterName;_approvalKr.Text=_settings.ApprovalKrParameterName;_approvalIos.Text=_settings.ApprovalIosParameterName;
        _positionTolerance.Text=_settings.PositionToleranceMm.ToString();_sizeTolerance.Text=_settings.SizeToleranceMm.ToString();
    }
    private void ConfigureParameterField(ComboBox box,bool cube)
    {
        box.DropDownOpened+=(_,_)=>{string current=box.Text;var rules=cube?_cubes.ToList():_openings.ToList();
            // The list is rebuilt on each opening so it reflects the latest catalogue and family
            // rules; entries are unique by name and instance/type kind, and the typed text is
            // restored because replacing ItemsSource can clear it.
            box.ItemsSource=_catalog.Parameters.Where(x=>rules.Any(r=>r.Family==x.Family&&(string.IsNullOrWhiteSpace(r.Type)||r.Type==x.Type))).GroupBy(x=>x.Name+"|"+x.IsType).Select(x=>x.First()).OrderBy(x=>x.Name).ToList();box.Text=current;};
        AttachComboWheel(box);
    }
    private void ConfigureMappingField(ComboBox box,bool cube)
    {
        box.DropDownOpened+=(_,_)=>
        {
            string current=box.Text;
            var mapping=_editingMapping;
            // With no mapping in the editor there is no family to filter by, so the list is left
            // as it was.
            if(mapping==null) return;
            string family=cube?mapping.CubeFamily:mapping.OpeningFamily;
            string type=cube?mapping.CubeType:mapping.OpeningType;
            // Only parameters of the mapping's own family are offered; an empty type accepts every
            // type of that family.
            box.ItemsSource=_catalog.Parameters.Where(x=>x.Family==family&&(string.IsNullOrWhiteSpace(type)||x.Type==type))
                .GroupBy(x=>x.Name+"|"+x.IsType).Select(x=>x.First()).OrderBy(x=>x.Name).ToList();
            box.Text=current;
        };
        AttachComboWheel(box);
    }

    private static void AttachComboWheel(ComboBox box)
    {
        // While the drop-down is open, the wheel changes the selected item instead of scrolling.
        box.PreviewMouseWheel+=(_,e)=>
        {
            if(!box.IsDropDownOpen || box.Items.Count==0)return;
            // No selection counts as index 0, and the result is clamped: scrolling down from index
            // 0 selects 1, scrolling up at 0 stays at 0.
            int current=box.SelectedIndex<0?0:box.SelectedIndex;
            int next=Math.Max(0,Math.Min(box.Items.Count-1,current+(e.Delta<0?1:-1)));
            box.SelectedIndex=next;
            e.Handled=true;
        };
    }

    private static bool IsInsideOpenCombo(DependencyObject source)
    {
        while(source!=null)
        {
            if(source is ComboBox combo)return combo.IsDropDownOpen;
            source=System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void MappingSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The previous mapping is committed before the new selection replaces _editingMapping, so
        // its edits are not lost.
        CommitMappingEditor();_editingMapping=_mappingList.SelectedItem as OpeningFamilyMapping;
        if(_editingMapping==null)return;
        // A mapping without a scheme gets a scheme guessed from its family names together with
        // that scheme's default parameter names.
        if(string.IsNullOrWhiteSpace(_editingMapping.GeometryScheme)) ConfigureMappingDefaults(_editingMapping);
        ApplyMappingFields(_editingMapping);
    }

    private void ApplyMappingFields(OpeningFamilyMapping m)
    {
        // The guard is cleared right after the scheme text, because only that field has a handler
        // that would overwrite the mapping.
        _applyingMapping=true;_mapScheme.Text=SchemeDisplay(m.GeometryScheme);_applyingMapping=false;_mapCubeWidth.Text=m.CubeWidthParameter;_mapCubeHeight.Text=m.CubeHeightParameter;_mapCubeDepth.Text=m.CubeDepthParameter;_mapCubeDiameter.Text=m.CubeDiameterParameter;
        _mapOpeningWidth.Text=m.OpeningWidthParameter;_mapOpeningHeight.Text=m.OpeningHeightParameter;_mapOpeningDepth.Text=m.OpeningDepthParameter;_mapOpeningDiameter.Text=m.OpeningDiameterParameter;_mapCubeOffset1.Text=m.CubeOffset1Parameter;
        _mapCubeOffset2.Text=m.CubeOffset2Parameter;_mapOpeningOffset1.Text=m.OpeningOffset1Parameter;_mapOpeningOffset2.Text=m.OpeningOffset2Parameter;
    }

    private void CommitMappingEditor()
    {
        // The null check on the editor control skips calls that come before the named controls
        // exist.
        if(_editingMapping==null||_mapCubeWidth==null)return;
        // An unknown or empty scheme text is stored as FloorRect through SchemeCode's fallback.
        _editingMapping.GeometryScheme=SchemeCode(_mapScheme.Text);
        _editingMapping.CubeWidthParameter=ParameterName(_mapCubeWidth);_editingMapping.CubeHeightParameter=ParameterName(_mapCubeHeight);_editingMapping.CubeDepthParameter=ParameterName(_mapCubeDepth);_editingMapping.CubeDiameterParameter=ParameterName(_mapCubeDiameter);
        _editingMapping.OpeningWidthParameter=ParameterName(_mapOpeningWidth);_editingMapping.OpeningHeightParameter=ParameterName(_mapOpeningHeight);_editingMapping.OpeningDepthParameter=ParameterName(_mapOpeningDepth);_editingMapping.OpeningDiameterParameter=ParameterName(_mapOpeningDiameter);
        _editingMapping.CubeOffset1Parameter=ParameterName(_mapCubeOffset1);_editingMapping.CubeOffset2Parameter=ParameterName(_mapCubeOffset2);_editingMapping.OpeningOffset1Parameter=ParameterName(_mapOpeningOffset1);_editingMapping.OpeningOffset2Parameter=ParameterName(_mapOpeningOffset2);
    }

    private static void ConfigureMappingDefaults(OpeningFamilyMapping m)
    {
        // Matching is a substring test on both family names together: a cube family containing
        // "стен" and an opening family containing "круг" yield WallRound; with neither, FloorRect.
        bool wall=(m.CubeFamily+" "+m.OpeningFamily).IndexOf("стен",StringComparison.OrdinalIgnoreCase)>=0;
        bool round=(m.CubeFamily+" "+m.OpeningFamily).IndexOf("круг",StringComparison.OrdinalIgnoreCase)>=0;
        m.GeometryScheme=(wall?"Wall":"Floor")+(round?"Round":"Rect");ApplySchemeParameterDefaults(m);
    }

    /// <summary>
    /// Overwrites every parameter name of the mapping, so switching scheme discards names the user
    /// had entered.
    /// </summary>
    private static void ApplySchemeParameterDefaults(OpeningFamilyMapping m)
    {
        bool wall=m.GeometryScheme.StartsWith("Wall",StringComparison.OrdinalIgnoreCase);
        bool round=m.GeometryScheme.EndsWith("Round",StringComparison.OrdinalIgnoreCase);
        m.CubeWidthParameter="Ширина"; m.CubeHeightParameter=wall?"Высота":"Длина"; m.CubeDepthParameter=wall?"Толщина стены":"Толщина плиты"; m.CubeDiameterParameter="Диаметр";
        m.OpeningWidthParameter=wall?"ADSK_Отверстие_Ширина":"ADSK_Размер_Ширина"; m.OpeningHeightParameter=wall?"ADSK_Отверстие_Высота":"ADSK_Размер_Высота";
        m.OpeningDepthParameter=wall?"ADSK_Толщина стены":"Отверстие_Глубина_Итог"; m.OpeningDiameterParameter="ADSK_Размер_Диаметр";
        // Wall schemes have no cube offset parameters, and the second opening offset is empty for
        // floors.
        m.CubeOffset1Parameter=wall?"":"Дополнительная толщина 1"; m.CubeOffset2Parameter=wall?"":"Дополнительная толщина 2";
        m.OpeningOffset1Parameter=wall?"Дополнительная_глубина1":"Дополнительная_глубина_Итог"; m.OpeningOffset2Parameter=wall?"Дополнительная_глубина2":"";
        // For round schemes the opening width switches to the size-width parameter, e.g. WallRound
        // uses "ADSK_Размер_Ширина" instead of the wall opening width name.
        if(round){m.CubeWidthParameter="Ширина";m.OpeningWidthParameter="ADSK_Размер_Ширина";}
    }
    /// <summary>
    /// Unknown codes, including FloorRect and empty, show as the floor-rectangular text, so a code
    /// round-trips through SchemeCode.
    /// </summary>
    private static string SchemeDisplay(string code) => code switch
    {
        "FloorRound" => "Перекрытие — круглое",
        "WallRect" => "Стена — прямоугольное",
        "WallRound" => "Стена — круглое",
        _ => "Перекрытие — прямоугольное"
    };
    private static string SchemeCode(string display) => display switch
    {
        "Перекрытие — круглое" => "FloorRound",
        "Стена — прямоугольное" => "WallRect",
        "Стена — круглое" => "WallRound",
        _ => "FloorRect"
    };
    /// <summary>
    /// A selected catalogue entry gives its Name; otherwise the typed text is used, trimmed, with
    /// null read as empty.
    /// </summary>
    private static string ParameterName(ComboBox box)=>box.SelectedItem is OpeningParameterChoice p?p.Name:(box.Text??"").Trim();
    /// <summary>
    /// Covers items given as ComboBoxItem or string, and falls back to the text for an editable box
    /// with no matching item.
    /// </summary>
    private static string SelectedText(ComboBox box)=>box.SelectedItem switch
    {
        ComboBoxItem i => i.Content?.ToString()??"",
        string s => s,
        _ => box.Text??""
    };
    private void DeleteProfileClick(object sender,RoutedEventArgs e)
    { string profile=SelectedProfile();if(string.IsNullOrWhiteSpace(profile)) { MessageBox.Show(this,"Общие настройки удалить нельзя.",EvdefenProduct.Name);return; }
      if(MessageBox.Show(this,$"Удалить профиль «{profile}»?",EvdefenProduct.Name,MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
      // After deletion the profile list is rebuilt, the shared entry is selected and the shared
      // settings are loaded into the form.
      OpeningSettingsProfiles.DeleteProfile(profile);_profile.ItemsSource=new[] { "Общие настройки" }.Concat(OpeningSettingsProfiles.GetProfiles()).ToList();_profile.Text="Общие настройки";_settings=OpeningCoordinationSettings.Load(null);ReloadCollections();ApplyFields();
    }
}
