namespace Pelvitix.Webframework
{
	/// <summary>
	/// Description of the attributes of a field of a dataObject
	/// </summary>
	public class DataObjectAttribute
	{
		#region Members

		/// <summary>
		/// Only plain get/set fields with no validation, so a new instance has no key flag and null
		/// name and description until they are set.
		/// </summary>
		protected	bool		_isKey = false;
		protected	string		_name;
		protected	string		_description;

		#endregion //Members



		#region Properties

		/// <summary>
		/// Gets or sets a flag that shows whether the attribute is a primary key of the DataObject
		/// </summary>
		public bool isKey
		{
			get{return _isKey;}
			set{_isKey = value;}
		}

		/// <summary>
		/// Gets or sets the name of the attribute
		/// </summary>
		public string name
		{
			get{return _name;}
			set{_name = value;}
		}

		/// <summary>
		/// Gets or sets the description of the attribute
		/// </summary>
		public string description
		{
			get{return _description;}
			set{_description = value;}
		}

		#endregion //Properties

		#region Constructors

		/// <summary>
		/// Constructor for Deserialization of the DataObjectAttribute object
		/// </summary>
		public DataObjectAttribute()
			: base()
		{
		}

		/// <summary>
		/// Constructor of the DataObjectAttribute
		/// </summary>
		/// <param name="isKey">Flag that shows whether the attribute is the primary key of the DataObject</param>
		/// <param name="name">Name of the attribute</param>
		/// <param name="description">Description of the attribute</param>
		public DataObjectAttribute (bool isKey, string name, string description)
			: base()
		{
			// The arguments are stored as given; null name or description is accepted and kept.
			_isKey = isKey;
			_name = name;
			_description = description;
		}
		#endregion //Constructors
	}
}
