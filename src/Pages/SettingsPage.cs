/*
 * Settings page whose controls read and write a shared settings dictionary through SessionStore.
 * The constructor copies the stored values into the checkboxes and background combo. It keeps
 * _uiReady false meanwhile so the combo's selection handler neither saves nor applies. Each save
 * path reloads the whole dictionary, changes only its own keys and saves it back, so other stored
 * keys survive. Background changes are then pushed to the main ShellWindow through
 * ApplyBackground.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ModUpdater2.Services;
using ModUpdater2.Views;

namespace ModUpdater2.Pages;

public partial class SettingsPage : UserControl
{
    private readonly ApiClientService _api;
    /// <summary>
    /// Guard the selection handler checks; while it is false, programmatic combo changes only
    /// update the pick button.
    /// </summary>
    private bool _uiReady;

    public SettingsPage(ApiClientService api, string username)
    {
        InitializeComponent();
        _api = api;
        AccountText.Text = username;
        // 读取设置并初始化控件（加载时不回写，避免覆盖）
        var s = SessionStore.LoadSettings();
        // A missing key defaults to checked; a present value is read through UnwrapBool.
        UpdateNotifyBox.IsChecked = !s.TryGetValue("update_notify", out var un) || UnwrapBool(un);
        AutoLoginBox.IsChecked = !s.TryGetValue("auto_login", out var al) || UnwrapBool(al);
        var bg = s.TryGetValue("background", out var b) ? b?.ToString() : "default";
        // Any background value other than "deep" or "image", including null, maps to index 0.
        int bgIndex = bg == "deep" ? 1 : bg == "image" ? 2 : 0;
        _uiReady = false;
        BackgroundCombo.SelectedIndex = bgIndex;
        PickImageBtn.IsEnabled = bgIndex == 2;
        _uiReady = true;
    }

    /// <summary>
    /// Stored values may be JsonElement after loading from storage, or bool after being set in this
    /// session. A JsonElement is true only for JSON true. Any other type, including null, yields
    /// true.
    /// </summary>
    internal static bool UnwrapBool(object? boxed)
    {
        if (boxed is JsonElement je) return je.ValueKind == JsonValueKind.True;
        if (boxed is bool v) return v;
        return true;
    }

    private void SaveSetting(object sender, RoutedEventArgs e)
    {
        // Can run while InitializeComponent is still assigning named elements, hence the null
        // check.
        if (UpdateNotifyBox is null || AutoLoginBox is null) return;
        var s = SessionStore.LoadSettings();
        // An indeterminate (null) check state is stored as false.
        s["update_notify"] = UpdateNotifyBox.IsChecked ?? false;
        s["auto_login"] = AutoLoginBox.IsChecked ?? false;
        SessionStore.SaveSettings(s);
    }

    private void BackgroundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PickImageBtn is null) return;
        var item = BackgroundCombo.SelectedItem as ComboBoxItem;
        // The setting value comes from the selected item's Tag; a missing item or Tag falls back
        // to "default".
        var value = item?.Tag as string ?? "default";
        PickImageBtn.IsEnabled = value == "image";
        if (!_uiReady) return; // 加载阶段不写入、不立即应用
        var s = SessionStore.LoadSettings();
        s["background"] = value;
        // Leaving image mode clears the stored image path, so a later start does not restore an
        // old picture.
        if (value != "image") s["background_image"] = "";
        SessionStore.SaveSettings(s);
        ApplyBackgroundToShell(s);
    }

    private void ApplyBackgroundToShell(Dictionary<string, object?> settings)
    {
        // Missing keys leave null, which is passed on as a null string.
        settings.TryGetValue("background", out var bg);
        settings.TryGetValue("background_image", out var img);
        (Application.Current.MainWindow as ShellWindow)?.ApplyBackground(bg?.ToString(), img?.ToString());
    }

    private void PickBackgroundImage(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择背景图片",
            Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        // Cancelling the dialog changes nothing.
        if (dlg.ShowDialog() != true) return;
        var s = SessionStore.LoadSettings();
        s["background"] = "image";
        s["background_image"] = dlg.FileName;
        SessionStore.SaveSettings(s);
        // The guard stops the selection handler from saving and applying a second time while the
        // combo is synced to the image entry.
        _uiReady = false; BackgroundCombo.SelectedIndex = 2; PickImageBtn.IsEnabled = true; _uiReady = true;
        ApplyBackgroundToShell(s);
        System.Windows.MessageBox.Show("背景图片已应用并保存，下次启动自动恢复。", "背景预览");
    }

    private void ShowGuide(object sender, RoutedEventArgs e)
    {
        // Falls back to a default player name if AccountText is unavailable.
        var wnd = new GuideWindow(AccountText?.Text ?? "玩家") { Owner = Window.GetWindow(this) };
        wnd.ShowDialog();
    }

    private void Logout(object sender, RoutedEventArgs e)
    {
        var r = System.Windows.MessageBox.Show("确定要退出登录吗？", "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Only an explicit Yes proceeds to the shell's logout.
        if (r != MessageBoxResult.Yes) return;
        (Application.Current.MainWindow as ShellWindow)?.Logout();
    }

    private void CopyGameAddr(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText("mc.server.example:25565");
        System.Windows.MessageBox.Show("游戏地址已复制");
    }
}
