using Microsoft.Practices.Prism.Mvvm;

namespace MagatheriumTwo.Models
{
	/// <summary>
	/// グループ管理アイテムを表します。
	/// </summary>
	public class GroupingItem : BindableBase
	{
		#region Properties

		/// <summary>
		/// フルパスを取得または設定します。
		/// </summary>
		/// <returns>
		/// フルパス。
		/// </returns>
		public string FullName
		{
			get
			{
				return _FullName;
			}
			set
			{
				SetProperty(ref _FullName, value);
			}
		}

		/// <summary>
		/// IDを取得または設定します。
		/// </summary>
		/// <returns>
		/// ID。
		/// </returns>
		public int ID
		{
			get
			{
				return _ID;
			}
			set
			{
				SetProperty(ref _ID, value);
			}
		}

		/// <summary>
		/// 更新フラグを取得または設定します。
		/// </summary>
		/// <returns>
		/// 更新フラグ。
		/// </returns>
		public bool IsEdit
		{
			get;
			set;
		}

		/// <summary>
		/// マッチフラグを取得または設定します。
		/// </summary>
		/// <returns>
		/// マッチフラグ。
		/// </returns>
		public bool IsMatch
		{
			get;
			set;
		}

		/// <summary>
		/// グループ解除フラグを取得または設定します。
		/// </summary>
		/// <returns>
		/// グループ解除フラグ。
		/// </returns>
		public bool IsUnlink
		{
			get;
			set;
		}

		/// <summary>
		/// 字句を取得または設定します。
		/// </summary>
		/// <returns>
		/// 字句。
		/// </returns>
		public string SearchText
		{
			get
			{
				return _SearchText;
			}
			set
			{
				SetProperty(ref _SearchText, value);
			}
		}

		/// <summary>
		/// タイトルを取得または設定します。
		/// </summary>
		/// <returns>
		/// タイトル。
		/// </returns>
		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				SetProperty(ref _Title, value);
			}
		}

		#endregion Properties

		#region Constructors

		/// <summary>
		/// <see cref="GroupingItem"/>クラスのインスタンスを初期化します。
		/// </summary>
		public GroupingItem()
		{
			ID = 0;
			IsEdit = false;
			IsMatch = false;
			IsUnlink = false;
		}

		#endregion Constructors

		#region Fields

		private string _FullName;
		private int _ID;
		private string _SearchText;
		private string _Title;

		#endregion Fields
	}
}
