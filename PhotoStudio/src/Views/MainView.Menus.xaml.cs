/*
 * Localizes and wires the main page's menus, context menus, buttons and notice dialogs, and
 * handles the file, sort, resolution and photo-card commands. ApplyLanguage sets every static
 * label, then rebuilds the code-built menus so new items pick up the current strings.
 * Right-tapping a card records the card's photo in contextPhoto before a menu opens, and the hide,
 * unhide and remove handlers later act on that recorded photo. Server notices are shown once per
 * run, with an optional "do not show again" choice. That choice is kept as one notice id in a
 * small text file under local application data.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;
using PhotoStudio.Models;
using PhotoStudio.Services;
using PhotoStudio.ViewModels;

namespace PhotoStudio.Views;

public sealed partial class MainView : Page
{
    /// <summary>
    /// Sets every label, header, tooltip and item text from a Korean and English pair, then calls
    /// the menu builders last. Each builder clears its items before adding, so calling this again
    /// replaces the dynamic menus instead of duplicating them.
    /// </summary>
    private void ApplyLanguage()
    {
        FileMenu.Title = L("파일", "File");
        OpenFilesMenuItem.Text = L("파일 불러오기", "Open files");
        OpenFolderMenuItem.Text = L("폴더 불러오기", "Open folder");
        RecentFilesMenu.Text = L("최근 파일", "Recent files");
        ExportMenu.Text = L("내보내기", "Export");
        ExportSelectedMenuItem.Text = L("선택된 항목 내보내기", "Export selected item");
        ExportCheckedMenuItem.Text = L("체크 항목 내보내기", "Export checked items");

        ViewMenu.Title = L("보기", "View");
        NoticeMenuItem.Text = L("공지사항", "Notices");
        OptionsMenu.Title = L("옵션", "Options");
        ResolutionMenu.Text = L("해상도", "Resolution");
        LanguageMenu.Text = L("언어", "Language");
        // The active language is shown by a "[x]" prefix on its item rather than a check state.
        // Each language name is written in its own script and is not passed through L.
        KoreanLanguageMenuItem.Text = UiLanguageService.Current == UiLanguage.Korean ? "[x] 한국어" : "한국어";
        EnglishLanguageMenuItem.Text = UiLanguageService.Current == UiLanguage.English ? "[x] English" : "English";
        AccountMenu.Text = L("계정", "Account");
        LogoutMenuItem.Text = L("로그아웃", "Sign out");
        DeleteAccountMenuItem.Text = L("회원 탈퇴", "Delete account");
        ExitMenuItem.Text = L("종료", "Exit");
        VersionMenu.Title = L("버전", "Version");
        VersionInfoMenuItem.Text = L("버전 정보", "Version information");
        CheckUpdateMenuItem.Text = L("업데이트 확인", "Check for updates");
        SupportMenu.Title = L("후원", "Support");
        SupportPageMenuItem.Text = L("후원하기", "Support");
        ContactDeveloperMenuItem.Text = L("개발자에게 톡하기", "Talk to developer");
        // The dark mode text also depends on viewModel.IsDarkMode, so the mark and the label are
        // built together in their own method.
        UpdateDarkModeMenuItemText();

        SearchBox.PlaceholderText = L("검색", "Search");
        LibraryTitleText.Text = L("라이브러리", "Library");
        var openFolderText = L("선택한 파일의 폴더 열기", "Open selected file folder");
        // The button gets the same string as its accessible name and as its tooltip.
        AutomationProperties.SetName(OpenSelectedFolderButton, openFolderText);
        ToolTipService.SetToolTip(OpenSelectedFolderButton, openFolderText);
        ClearLoadedPhotosButton.Content = L("파일 초기화", "Clear files");
        ExportCheckedButton.Content = L("체크 항목 내보내기", "Export checked");
        SelectAllButton.Content = L("전체선택", "Select all");
        ClearCheckedButton.Content = L("선택 항목 체크해제", "Clear checked");
        ShowHiddenPhotosCheckBox.Content = L("숨김 항목 표시", "Show hidden items");
        ToolTipService.SetToolTip(PanelSplitter, L("좌우로 드래그해서 패널 크기 조절", "Drag left or right to resize panels"));
        PreviewPlaceholderText.Text = L("사진", "Photo");
        RotateLeftButton.Label = L("왼쪽 90도", "Rotate left 90 degrees");
        RotateRightButton.Label = L("오른쪽 90도", "Rotate right 90 degrees");
        SaveEditedButton.Label = L("저장", "Save");
        ExportCurrentButton.Label = L("현재 파일 내보내기", "Export current file");
        ToolTipService.SetToolTip(ZoomOutButton, L("축소", "Zoom out"));
        ToolTipService.SetToolTip(ZoomInButton, L("확대", "Zoom in"));
        ToolTipService.SetToolTip(ResetEditsButton, L("편집값 리셋", "Reset edits"));

        FrameTextBox.Header = L("프레임 텍스트", "Frame text");
        FramePreviewCheckBox.Content = L("프레임 미리보기", "Preview frame");
        FrameOptionsButton.Content = L("프레임 옵션", "Frame options");
        ResizeWidthLabel.Text = L("가로 px", "Width px");
        ResizeHeightLabel.Text = L("세로 px", "Height px");
        ResizeKeepAspectCheckBox.Content = L("비율 유지", "Keep aspect ratio");
        DateStampCheckBox.Content = L("날짜 표기", "Show date");
        FilterLabel.Text = L("필터", "Filter");
        // The filter items are relabeled from their Tag enum names instead of being given fixed
        // text here.
        UpdatePhotoFilterComboBoxText();
        LoadingText.Text = L("사진을 불러오는 중입니다", "Loading photos");

        FrameTip.Title = L("프레임 옵션", "Frame options");
        FrameTip.Subtitle = L("종류, 색상, 두께, 글씨 위치를 조정합니다.", "Adjust the type, color, thickness, and text position.");
        FrameKindComboBox.Header = L("프레임 종류", "Frame type");
        UpdateFrameKindComboBoxText();
        FrameColorLabel.Text = L("프레임 색상", "Frame color");
        FrameColorCodeTextBox.Header = L("프레임 색상 코드", "Frame color code");
        FrameFontComboBox.Header = L("글씨 폰트", "Text font");
        // Only the first font item is relabeled; any other items keep their existing content.
        if (FrameFontComboBox.Items.FirstOrDefault() is ComboBoxItem fontItem)
        {
            fontItem.Content = L("맑은 고딕", "Malgun Gothic");
        }
        FrameTextHeightSlider.Header = L("글씨 높이", "Text height");
        FrameTextHorizontalPositionSlider.Header = L("글씨 가로 위치", "Text horizontal position");
        FrameThicknessSlider.Header = L("프레임 두께", "Frame thickness");
        WatermarkTextBox.Header = L("워터마크", "Watermark");
        FrameTipPreviewCheckBox.Content = L("프레임 미리보기", "Preview frame");
        FrameShadowCheckBox.Content = L("그림자", "Shadow");

        // The menus are rebuilt from code here so that items created at runtime also use the
        // current language.
        BuildPhotoCardMenu();
        BuildCheckedOptionsMenu();
        BuildPhotoGridMenu();
        RefreshRecentFilesMenu();
        BuildAdjustmentButtons();
    }

    private void UpdateDarkModeMenuItemText()
    {
        // For example, IsDarkMode true gives "[x] " followed by the label, and false gives "[ ] "
        // followed by the label.
        var mark = viewModel.IsDarkMode ? "[x]" : "[ ]";
        DarkModeMenuItem.Text = $"{mark} {L("다크 모드", "Dark mode")}";
    }

    private void UpdatePhotoFilterComboBoxText()
    {
        // Items whose Tag is not a string, or does not parse as a PhotoFilter, keep their current
        // Content. A numeric tag such as "3" also parses, and an undefined value then falls to the
        // switch's default arm.
        foreach (var item in PhotoFilterComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string tag && Enum.TryParse<PhotoFilter>(tag, out var filter))
            {
                item.Content = GetLocalizedFilterName(filter);
            }
        }
    }

    private void UpdateFrameKindComboBoxText()
    {
        foreach (var item in FrameKindComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string tag && Enum.TryParse<FrameKind>(tag, out var frameKind))
            {
                item.Content = GetLocalizedFrameKindName(frameKind);
            }
        }
    }

    private static string GetLocalizedFilterName(PhotoFilter filter)
    {
        // Unlisted filter values fall back to the raw enum name, which is not localized.
        return filter switch
        {
            PhotoFilter.None => L("없음", "None"),
            PhotoFilter.RoseFilm1 => L("1번 로즈 필름", "1 Rose Film"),
            PhotoFilter.NordicCyan2 => L("2번 노르딕 시안", "2 Nordic Cyan"),
            PhotoFilter.AiryGreen3 => L("3번 에어리 그린", "3 Airy Green"),
            PhotoFilter.BlossomPink4 => L("4번 블라썸 핑크", "4 Blossom Pink"),
            PhotoFilter.ArriHelios5 => L("5번 아리 헬리오스", "5 Arri Helios"),
            PhotoFilter.Disney6 => L("6번 디즈니", "6 Disney"),
            PhotoFilter.BlackWhite7 => L("7번 흑백", "7 Black & White"),
            PhotoFilter.HydrangeaTeal8 => L("8번 수국 틸", "8 Hydrangea Teal"),
            _ => filter.ToString()
        };
    }

    private static string GetLocalizedFrameKindName(FrameKind frameKind)
    {
        // Unlisted frame kinds fall back to the raw enum name, which is not localized.
        return frameKind switch
        {
            FrameKind.None => L("프레임 없음", "No frame"),
            FrameKind.CameraMetadata => L("인화 - 배경 없음", "Print - no background"),
            FrameKind.SoftPrintWarm => L("따뜻한 인화 - 배경 있음", "Warm print - with background"),
            FrameKind.SoftPrintCool => L("맑은 인화 - 배경 있음", "Clear print - with background"),
            FrameKind.SoftPrintGreen => L("자연 인화 - 배경 있음", "Natural print - with background"),
            _ => frameKind.ToString()
        };
    }

    /// <summary>
    /// The once-per-run flag is set before the fetch is awaited. A second call made while the fetch
    /// is pending therefore returns at once, and a failed fetch still uses up this run's chance.
    /// </summary>
    public async Task ShowServerNoticeIfNeededAsync()
    {
        if (hasShownServerNoticeThisRun)
        {
            return;
        }

        hasShownServerNoticeThisRun = true;
        var notice = await TryGetLatestNoticeAsync();
        if (notice is null || string.IsNullOrWhiteSpace(notice.Content))
        {
            return;
        }

        // GetSuppressedNoticeId returns 0 when nothing is stored. Because the notice Id must also
        // be positive, a notice with Id 0 or less is never suppressed.
        if (notice.Id > 0 && GetSuppressedNoticeId() == notice.Id)
        {
            return;
        }

        await ShowNoticeDialogAsync(notice, showDismissOption: true);
    }

    /// <summary>
    /// The menu path always fetches again and ignores the stored suppressed id. It never offers the
    /// dismiss checkbox, and it reports a null or blank notice with a separate dialog.
    /// </summary>
    private async void NoticeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var notice = await TryGetLatestNoticeAsync();
        if (notice is null || string.IsNullOrWhiteSpace(notice.Content))
        {
            await ShowNoticeUnavailableDialogAsync();
            return;
        }

        await ShowNoticeDialogAsync(notice, showDismissOption: false);
    }

    /// <summary>
    /// Any exception turns into null, so callers treat a failed request the same as having no
    /// notice. CancellationToken.None means this request cannot be cancelled from here.
    /// </summary>
    private async Task<NoticeResponse?> TryGetLatestNoticeAsync()
    {
        try
        {
            return await folioAuthClient.GetLatestNoticeAsync(CancellationToken.None);
        }
        catch
        {
            return null;
        }
    }

    private async Task ShowNoticeDialogAsync(NoticeResponse notice, bool showDismissOption)
    {
        var content = new StackPanel { Spacing = 12 };

        // The height is bounded between 120 and 360, so a long notice scrolls inside the dialog
        // instead of growing it.
        var scrollViewer = new ScrollViewer
        {
            Content = new TextBlock
            {
                Text = notice.Content,
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetBrush("PhotoStudioText"),
                FontSize = 14
            },
            MinHeight = 120,
            MaxHeight = 360
        };
        content.Children.Add(scrollViewer);

        // The image is added only when the attachment data produces one. Clicking its save button
        // saves the notice's attachment.
        var hasImage = TryCreateNoticeImage(notice.AttachmentData, null, out var image);
        if (hasImage && image is not null)
        {
            image.MinHeight = 160;
            image.MaxHeight = 280;
            content.Children.Add(WrapImageWithSaveButton(image, () => SaveNoticeImageAsync(notice)));
        }

        // The checkbox exists only for the startup path, and it is read after the dialog closes.
        CheckBox? dismissCheckBox = null;
        if (showDismissOption)
        {
            dismissCheckBox = new CheckBox
            {
                Content = L("다시 보지 않기", "Do not show again"),
                Foreground = GetBrush("PhotoStudioText")
            };
            content.Children.Add(dismissCheckBox);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = string.IsNullOrWhiteSpace(notice.Title) ? L("공지사항", "Notice") : notice.Title,
            Content = content,
            CloseButtonText = L("닫기", "Close"),
            DefaultButton = ContentDialogButton.Close,
            Background = GetBrush("PhotoStudioPanelStrong"),
            Foreground = GetBrush("PhotoStudioText")
        };

        // Awaiting the dialog makes sure the checkbox state is final before it is read below.
        await dialog.ShowAsync();

        // Only one id is stored, and saving overwrites it. After the user suppresses notice 7, a
        // later notice 8 is shown again until it is suppressed too.
        if (showDismissOption && dismissCheckBox?.IsChecked == true && notice.Id > 0)
        {
            SaveSuppressedNoticeId(notice.Id);
        }
    }

    private async Task ShowNoticeUnavailableDialogAsync()
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L("공지사항", "Notice"),
            Content = new TextBlock
            {
                Text = L(
                    "공지사항을 불러오지 못했습니다. 서버가 꺼져 있거나 주소가 맞지 않을 수 있습니다.",
                    "Could not load notices. The server may be offline or the address may be wrong."),
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetBrush("PhotoStudioText"),
                FontSize = 14
            },
            CloseButtonText = L("닫기", "Close"),
            DefaultButton = ContentDialogButton.Close,
            Background = GetBrush("PhotoStudioPanelStrong"),
            Foreground = GetBrush("PhotoStudioText")
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// A missing or unparseable value gives 0, and a negative value is clamped to 0. For example,
    /// "42" gives 42, "-5" gives 0 and "abc" gives 0.
    /// </summary>
    private static int GetSuppressedNoticeId()
    {
        return int.TryParse(ReadLocalSetting(SuppressedNoticeIdSettingKey), out var noticeId)
            ? Math.Clamp(noticeId, 0, int.MaxValue)
            : 0;
    }

    private static void SaveSuppressedNoticeId(int noticeId)
    {
        WriteLocalSetting(SuppressedNoticeIdSettingKey, noticeId.ToString());
    }

    /// <summary>
    /// Returns the trimmed file contents, or null when the file is missing or any I/O error occurs.
    /// Trimming removes a trailing newline left by editing the file by hand.
    /// </summary>
    private static string? ReadLocalSetting(string key)
    {
        try
        {
            var path = GetLocalSettingPath(key);
            return File.Exists(path)
                ? File.ReadAllText(path).Trim()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// All errors are swallowed. If the id cannot be written, the suppressed notice simply appears
    /// again on the next run.
    /// </summary>
    private static void WriteLocalSetting(string key, string value)
    {
        try
        {
            var path = GetLocalSettingPath(key);
            // File.WriteAllText does not create missing folders, so the directory is created
            // first. The path always has a directory part because it is built with Path.Combine.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each key maps to its own file. For example, key "K" becomes
    /// LocalApplicationData\PhotoStudio\Settings\K.txt.
    /// </summary>
    private static string GetLocalSettingPath(string key)
    {
        return Path.Combine(GetLocalSettingsDirectory(), key + ".txt");
    }

    private static string GetLocalSettingsDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PhotoStudio",
            "Settings");
    }

    /// <summary>
    /// The hide and unhide items are fields so their Visibility can be switched before each
    /// showing. Their handlers are removed before being added again, so each one stays attached
    /// exactly once however often the menu is rebuilt. The remove and delete items are new on every
    /// build.
    /// </summary>
    private void BuildPhotoCardMenu()
    {
        photoCardMenu.Items.Clear();

        hideContextItem.Click -= HideContext_Click;
        unhideContextItem.Click -= UnhideContext_Click;
        hideContextItem.Text = L("숨기기", "Hide");
        unhideContextItem.Text = L("숨김 해제", "Unhide");
        hideContextItem.Click += HideContext_Click;
        unhideContextItem.Click += UnhideContext_Click;

        var removeItem = new MenuFlyoutItem { Text = L("휴지통 버리기", "Remove from library") };
        removeItem.Click += RemoveContext_Click;

        var deleteItem = new MenuFlyoutItem { Text = L("완전 삭제", "Delete permanently") };
        deleteItem.Click += DeleteContext_Click;

        photoCardMenu.Items.Add(hideContextItem);
        photoCardMenu.Items.Add(unhideContextItem);
        photoCardMenu.Items.Add(removeItem);
        photoCardMenu.Items.Add(deleteItem);
    }

    private void BuildCheckedOptionsMenu()
    {
        CheckedOptionsMenu.Title = L("편집", "Edit");
        CheckedOptionsMenu.Items.Clear();
        AddCheckedBatchMenuItems(CheckedOptionsMenu.Items);
    }

    /// <summary>
    /// New items are created on every call because one menu item cannot sit in two menus. This lets
    /// the Edit menu and the grid's Selection submenu each get their own set.
    /// </summary>
    private void AddCheckedBatchMenuItems(IList<MenuFlyoutItemBase> items)
    {
        var adjust = new MenuFlyoutItem { Text = L("체크 항목 일괄 수정", "Adjust checked items") };
        adjust.Click += ApplyCheckedAdjustmentsButton_Click;

        var filter = new MenuFlyoutItem { Text = L("체크 항목 필터 적용", "Apply filter to checked items") };
        filter.Click += ApplyCheckedFilterButton_Click;

        var frame = new MenuFlyoutItem { Text = L("체크 항목 프레임 적용", "Apply frame to checked items") };
        frame.Click += ApplyCheckedFrame_Click;

        var resize = new MenuFlyoutItem { Text = L("체크 항목 리사이즈", "Resize checked items") };
        resize.Click += ApplyCheckedResize_Click;

        var rotateLeft = new MenuFlyoutItem { Text = L("체크 항목 왼쪽 90도", "Rotate checked items left 90 degrees") };
        rotateLeft.Click += BatchRotateLeftChecked_Click;

        var rotateRight = new MenuFlyoutItem { Text = L("체크 항목 오른쪽 90도", "Rotate checked items right 90 degrees") };
        rotateRight.Click += BatchRotateRightChecked_Click;

        items.Add(adjust);
        items.Add(filter);
        items.Add(frame);
        items.Add(resize);
        items.Add(rotateLeft);
        items.Add(rotateRight);
    }

    /// <summary>
    /// Builds the menu shown when the grid is right-tapped outside any card. It has a Sort submenu
    /// and a Selection submenu holding the batch commands.
    /// </summary>
    private void BuildPhotoGridMenu()
    {
        photoGridMenu.Items.Clear();

        var sortMenu = new MenuFlyoutSubItem { Text = L("정렬", "Sort") };
        AddSortMenuItem(sortMenu, L("날짜순 - 최신 먼저", "Date - newest first"), PhotoSortOption.ModifiedDescending);
        AddSortMenuItem(sortMenu, L("날짜순 - 오래된 먼저", "Date - oldest first"), PhotoSortOption.ModifiedAscending);
        AddSortMenuItem(sortMenu, L("파일명순 - 오름차순", "File name - ascending"), PhotoSortOption.FileNameAscending);
        AddSortMenuItem(sortMenu, L("파일명순 - 내림차순", "File name - descending"), PhotoSortOption.FileNameDescending);
        AddSortMenuItem(sortMenu, L("파일 크기순 - 큰 파일 먼저", "File size - largest first"), PhotoSortOption.SizeDescending);
        AddSortMenuItem(sortMenu, L("파일 크기순 - 작은 파일 먼저", "File size - smallest first"), PhotoSortOption.SizeAscending);
        AddSortMenuItem(sortMenu, L("해상도순 - 높은 먼저", "Resolution - highest first"), PhotoSortOption.ResolutionDescending);
        AddSortMenuItem(sortMenu, L("해상도순 - 낮은 먼저", "Resolution - lowest first"), PhotoSortOption.ResolutionAscending);

        photoGridMenu.Items.Add(sortMenu);

        var selectionMenu = new MenuFlyoutSubItem { Text = L("선택 항목", "Selection") };
        AddCheckedBatchMenuItems(selectionMenu.Items);
        photoGridMenu.Items.Add(selectionMenu);
    }

    /// <summary>
    /// The Tag holds the enum value itself, which is the first case SortMenuItem_Click checks.
    /// </summary>
    private void AddSortMenuItem(MenuFlyoutSubItem parent, string text, PhotoSortOption option)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            Tag = option
        };
        item.Click += SortMenuItem_Click;
        parent.Items.Add(item);
    }

    private async void OpenFiles_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        var windowHandle = GetWindowHandle();
        // A desktop WinUI picker must be tied to a window handle before it is shown.
        InitializeWithWindow.Initialize(picker, windowHandle);

        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        picker.ViewMode = PickerViewMode.Thumbnail;
        foreach (var filter in FileDialogFilters.PhotoFileTypes)
        {
            picker.FileTypeFilter.Add(filter);
        }

        var files = await picker.PickMultipleFilesAsync();

        // Cancelling the picker returns an empty list, so nothing is loaded.
        if (files.Count > 0)
        {
            await LoadPathsWithSplashAsync(files.Select(file => file.Path));
        }
    }

    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var windowHandle = GetWindowHandle();
        var folderPath = ShellFolderPicker.PickFolder(windowHandle, L("사진을 불러올 폴더를 선택하세요.", "Select a folder to load photos from."));
        // A null or blank result stops here without loading anything.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        await LoadPathsWithSplashAsync([folderPath]);
    }

    /// <summary>
    /// Each item shows only the file name but carries the full path in its Tag. Two recent files
    /// with the same name in different folders therefore look the same in the menu.
    /// </summary>
    private void RefreshRecentFilesMenu()
    {
        RecentFilesMenu.Items.Clear();

        foreach (var path in viewModel.RecentFiles)
        {
            var item = new MenuFlyoutItem
            {
                Text = Path.GetFileName(path),
                Tag = path
            };
            item.Click += RecentFile_Click;
            RecentFilesMenu.Items.Add(item);
        }
    }

    private void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { Tag: string path })
        {
            // The load is started without being awaited, so this handler returns at once.
            _ = LoadPathsWithSplashAsync([path]);
        }
    }

    private void PhotoGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is PhotoItem photo)
        {
            viewModel.SelectedPhoto = photo;
        }
    }

    /// <summary>
    /// Records the card's photo, selects it and shows the card menu at the tap point. Marking the
    /// event handled keeps the grid's right-tap handler from also opening a menu.
    /// </summary>
    private void PhotoCard_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (TrySetContextPhoto(sender, out var anchorElement))
        {
            UpdatePhotoCardMenuVisibility();
            photoCardMenu.ShowAt(anchorElement, e.GetPosition(anchorElement));
            e.Handled = true;
        }
    }

    /// <summary>
    /// The search starts from the original tap target. A tap on a card opens the card menu, and any
    /// other spot opens the grid menu at the tap position relative to the grid.
    /// </summary>
    private void PhotoGrid_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (TrySetContextPhoto(e.OriginalSource, out var anchorElement))
        {
            UpdatePhotoCardMenuVisibility();
            photoCardMenu.ShowAt(anchorElement, e.GetPosition(anchorElement));
            e.Handled = true;
            return;
        }

        photoGridMenu.ShowAt(PhotoGrid, e.GetPosition(PhotoGrid));
        e.Handled = true;
    }

    /// <summary>
    /// Items built by AddSortMenuItem carry the enum in their Tag. Items with a string Tag such as
    /// "SizeAscending" are parsed instead, and any other Tag is ignored.
    /// </summary>
    private void SortMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { Tag: PhotoSortOption option })
        {
            viewModel.SortPhotos(option);
            return;
        }

        if (sender is MenuFlyoutItem { Tag: string tag } && Enum.TryParse<PhotoSortOption>(tag, out var fallbackOption))
        {
            viewModel.SortPhotos(fallbackOption);
        }
    }

    private void ResolutionPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem { Tag: string tag })
        {
            return;
        }

        // The Tag must have the form "width,height". For example, "1600,900" resizes to 1600 by
        // 900, while "1600" or "a,b" returns without a change.
        var parts = tag.Split(',');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var windowWidth)
            || !int.TryParse(parts[1], out var windowHeight))
        {
            return;
        }

        // The status text formats the sizes with N0, so 1600 appears as "1,600" in an English
        // culture.
        if (Application.Current is App app && app.MainWindow is MainWindow mainWindow)
        {
            mainWindow.ResizeWindow(windowWidth, windowHeight);
            viewModel.StatusMessage = L($"프로그램 해상도를 {windowWidth:N0} x {windowHeight:N0}로 변경했습니다.", $"Window resolution changed to {windowWidth:N0} x {windowHeight:N0}.");
        }
    }

    /// <summary>
    /// Walks up through Parent from the source element, checking Tag before DataContext at each
    /// level. The first photo found becomes both the context photo and the selection. When none is
    /// found, the anchor is the grid and contextPhoto keeps its earlier value.
    /// </summary>
    private bool TrySetContextPhoto(object source, out FrameworkElement anchor)
    {
        var element = source as FrameworkElement;
        while (element is not null)
        {
            if (element.Tag is PhotoItem tagPhoto)
            {
                contextPhoto = tagPhoto;
                viewModel.SelectedPhoto = tagPhoto;
                anchor = element;
                return true;
            }

            if (element.DataContext is PhotoItem photo)
            {
                contextPhoto = photo;
                viewModel.SelectedPhoto = photo;
                anchor = element;
                return true;
            }

            element = element.Parent as FrameworkElement;
        }

        anchor = PhotoGrid;
        return false;
    }

    private void HideContext_Click(object sender, RoutedEventArgs e)
    {
        var targets = GetContextTargets();
        if (targets.Count > 0)
        {
            viewModel.HidePhotos(targets);
        }
    }

    /// <summary>
    /// When the right-tapped photo is hidden, only that photo is unhidden; otherwise the usual
    /// context targets are used.
    /// </summary>
    private void UnhideContext_Click(object sender, RoutedEventArgs e)
    {
        var targets = contextPhoto?.IsHidden == true
            ? new[] { contextPhoto }
            : GetContextTargets();
        if (targets.Count > 0)
        {
            viewModel.UnhidePhotos(targets);
        }
    }

    /// <summary>
    /// Exactly one of Hide and Unhide is visible at a time. When contextPhoto is null, Hide is
    /// shown.
    /// </summary>
    private void UpdatePhotoCardMenuVisibility()
    {
        hideContextItem.Visibility = contextPhoto?.IsHidden == true ? Visibility.Collapsed : Visibility.Visible;
        unhideContextItem.Visibility = contextPhoto?.IsHidden == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RemoveContext_Click(object sender, RoutedEventArgs e)
    {
        var targets = GetContextTargets();
        if (targets.Count == 0)
        {
            return;
        }

        // The loop runs over a copy, so it stays valid even if RemovePhoto changes the collection
        // the targets came from.
        foreach (var photo in targets.ToArray())
        {
            viewModel.RemovePhoto(photo);
        }
    }
}
