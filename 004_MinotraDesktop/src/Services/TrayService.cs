/*
 * Creates a tray icon whose menu items and double-click call the supplied open and exit callbacks.
 * The process is not ended here; exiting is up to the caller. The icon is loaded from an embedded
 * resource through a MemoryStream that lives as long as the service. Dispose hides the icon,
 * releases it, and only then frees the stream.
 */
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Minotra.Desktop.Services;

/// <summary>
/// 托盘生命周期的唯一所有者。
///
/// 托盘图标和主窗体是两件独立生命周期的东西，关掉图标不该顺手关掉程序。
/// </summary>
public sealed class TrayService : IDisposable
{
	private readonly Forms.NotifyIcon _icon;
	private readonly Action _onOpen, _onExit;
	private readonly MemoryStream? _iconStream;   // Icon 从流读，流要与图标同寿

	public TrayService(Action onOpen, Action onExit)
	{
		_onOpen = onOpen;
		_onExit = onExit;
		// The icon is visible as soon as the service is constructed.
		_icon = new Forms.NotifyIcon { Icon = LoadIcon(out _iconStream), Text = "MINOTRA", Visible = true, ContextMenuStrip = new Forms.ContextMenuStrip() };
		_icon.ContextMenuStrip.Items.Add("打开 MINOTRA", null, (_, _) => _onOpen());
		_icon.ContextMenuStrip.Items.Add(new Forms.ToolStripSeparator());
		_icon.ContextMenuStrip.Items.Add("退出", null, (_, _) => _onExit());
		_icon.DoubleClick += (_, _) => _onOpen();
	}

	/// <summary>
	/// If the resource is missing or loading throws, the method returns the generic system icon and
	/// a null stream, so Dispose has no stream to free.
	/// </summary>
	private static Icon LoadIcon(out MemoryStream? stream)
	{
		try
		{
			var info = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/minotra.ico"));
			if (info is not null)
			{
				stream = new MemoryStream();  // 流随 Icon 一起活着 --- 不能 using，Icon 会读挂掉的流
				info.Stream.CopyTo(stream);
				stream.Position = 0;
				return new Icon(stream);
			}
		}
		catch { }
		stream = null;
		return SystemIcons.Application;
	}

	/// <summary>
	/// Shows a tray notification with a 2000 ms display-time hint and an info icon.
	/// </summary>
	public void ShowBalloon(string text) => _icon.ShowBalloonTip(2000, "MINOTRA", text, Forms.ToolTipIcon.Info);

	public void Dispose()
	{
		// Hiding before disposing removes the icon from the tray.
		_icon.Visible = false;
		_icon.Dispose();
		_iconStream?.Dispose();   // 必须放在 _icon.Dispose() 之后 --- 图标还缓存着 HIcon，Dispose 序不能反
	}
}
