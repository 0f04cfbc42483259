/*
 * Looks up an account row in the AccountInfo table of the database named by the account-control
 * connection string and copies the first match into an AccountInfo exposed by Property. It also
 * records usage rows in UseLog. The constructors and AuthAccount build a WHERE suffix from the
 * account number, optionally with the password, doubling single quotes, and pass it to
 * GetAccountInfo. Each lookup replaces the held AccountInfo, so after a failed lookup Property
 * holds a default object.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Dorvitec.DB
{
	public class MultiAccount
	{
		private AccountInfo ai=new AccountInfo();
		public MultiAccount(string AccountNo,string Pwd)
		{
			// A null AccountNo or Pwd throws from Replace before any query runs; when no row
			// matches, Property keeps defaults and no error is raised.
			GetAccountInfo(" And AccountNo='"+AccountNo.Replace("'","''")+"' And AccountPwd='"+Pwd.Replace("'","''")+"'");
		}
		public MultiAccount(string AccountNo)
		{
			GetAccountInfo(" And AccountNo='"+AccountNo.Replace("'","''")+"'");
		}
		public MultiAccount()
		{
		}

		/// <summary>
		/// Inserts one UseLog row stamped with the server's getdate(). Any exception, such as a
		/// missing configuration entry or a failed insert, makes it return false; true means at
		/// least one row was written.
		/// </summary>
		public bool UseLog(string AccountNo,string Ip,string UserNo,string UserNa,string Customer_ID,string Abbrev)
		{
			//记录
			try
			{
				string DBConnStr=System.Configuration.ConfigurationManager.ConnectionStrings["DorvitecAccountControlConnectionString"].ConnectionString;

				using(SqlConnection cn=new SqlConnection(DBConnStr))
				{
					System.Text.StringBuilder sb=new System.Text.StringBuilder();
					sb.AppendLine("Insert Into UseLog(AccountNo,IP,UseDate,UserNo,UserNa,Customer_ID,Abbrev) ");
					sb.AppendLine(" Values(@AccountNo,@Ip,getdate()");
					sb.AppendLine(",@UserNo");
					sb.AppendLine(",@UserNa");
					sb.AppendLine(",@Customer_ID");
					sb.AppendLine(",@Abbrev");
					sb.AppendLine(")");
					SqlCommand cmd=new SqlCommand(sb.ToString(),cn);
					// Only AccountNo and Ip have null replaced by an empty string; the other
					// values go to AddWithValue as given.
					cmd.Parameters.AddWithValue("@AccountNo",AccountNo ?? "");
					cmd.Parameters.AddWithValue("@Ip",Ip ?? "");
					cmd.Parameters.AddWithValue("@UserNo",UserNo);
					cmd.Parameters.AddWithValue("@UserNa",UserNa);
					cmd.Parameters.AddWithValue("@Customer_ID",Customer_ID);
					cmd.Parameters.AddWithValue("@Abbrev",Abbrev);
					cn.Open();
					int res=cmd.ExecuteNonQuery();
					return res>0;
					
				}
			}
			catch
			{
				return false;
			}
		}

		public AccountInfo Property
		{
			get
			{
				return ai;
			}
		}

		/// <summary>
		/// Returns whether a row matched both values and, as a side effect, loads that row, or
		/// defaults, into Property.
		/// </summary>
		public bool AuthAccount(string AccountNo,string Pwd)
		{
			return GetAccountInfo(" And AccountNo='"+AccountNo.Replace("'","''")+"' And AccountPwd='"+Pwd.Replace("'","''")+"'");
		}

		
		private bool GetAccountInfo(string sWhere)
		{
			string DBConnStr=System.Configuration.ConfigurationManager.ConnectionStrings["DorvitecAccountControlConnectionString"].ConnectionString;
			
			SqlConnection cn=new SqlConnection(DBConnStr);

			// The fixed "Where 1=1" lets every suffix start with " And"; Fill opens and closes the
			// connection itself.
			SqlDataAdapter sda=new SqlDataAdapter("Select * From AccountInfo Where 1=1 "+sWhere,cn);
			DataTable dt=new DataTable();
			sda.Fill(dt);
			ai=new AccountInfo();
			if(dt.Rows.Count>0)
			{
				ai.AccountNo=dt.Rows[0]["AccountNo"].ToString();
				ai.AccountPwd=dt.Rows[0]["AccountPwd"].ToString();
				ai.AccountName=dt.Rows[0]["AccountName"].ToString();
				// Only the first row is read. String columns holding DBNull become empty strings
				// through ToString, while CustomerCount must not be null, since Convert.ToInt32
				// throws on DBNull.
				ai.CustomerCount=Convert.ToInt32(dt.Rows[0]["CustomerCount"]);
				ai.DBServer=dt.Rows[0]["DBServer"].ToString();
				ai.DBName=dt.Rows[0]["DBName"].ToString();
				ai.DBUser=dt.Rows[0]["DBUser"].ToString();
				ai.DBPwd=dt.Rows[0]["DBPwd"].ToString();
				ai.CNString=dt.Rows[0]["CNString"].ToString();
				ai.ProviderName=dt.Rows[0]["ProviderName"].ToString();
				ai.Remark=dt.Rows[0]["Remark"].ToString();
				// Null dates keep the default set by AccountInfo's field initializers.
				if(!DBNull.Value.Equals(dt.Rows[0]["EndDate"]))
				{
					ai.EndDate=Convert.ToDateTime(dt.Rows[0]["EndDate"]);
				}
				if(!DBNull.Value.Equals(dt.Rows[0]["BeginDate"]))
				{
					ai.BeginDate=Convert.ToDateTime(dt.Rows[0]["BeginDate"]);
				}
				return true;
			}
			else
			{
				return false;
			}
		


		}


		/// <summary>
		/// Plain holder filled by GetAccountInfo; strings default to empty, the count to zero and
		/// both dates to one fixed parsed value.
		/// </summary>
		public class AccountInfo
		{
			public AccountInfo()
			{
			}
			private string _AccountNo="";
			public string AccountNo 
			{
				get
				{
					return _AccountNo;
				}
				set
				{
					_AccountNo=value;
				}
			}
			private string _AccountPwd="";
			public string AccountPwd
			{
				get
				{
					return _AccountPwd;
				}
				set
				{
					_AccountPwd=value;
				}
			}
			private string _AccountName="";
			public string AccountName 
			{
				get
				{
					return _AccountName;
				}
				set
				{
					_AccountName=value;
				}

			}
			private int _CustomerCount=0;
			public int CustomerCount 
			{
				get
				{
					return _CustomerCount;
				}
				set
				{
					_CustomerCount=value;
				}
			}
			private string _DBServer="";
			public string DBServer 
			{
				get
				{
					return _DBServer;
				}
				set
				{
					_DBServer=value;
				}
			}
		
			private string _DBName="";
			public string DBName 
			{
				get
				{
					return _DBName;
				}
				set
				{
					_DBName=value;
				}
			}
		
			private string _DBUser="";
			public string DBUser 
			{
				get
				{
					return _DBUser;
				}
				set
				{
					_DBUser=value;
				}
			}
		
			private string _DBPwd="";
			public string DBPwd 
			{
				get
				{
					return _DBPwd;
				}
				set
				{
					_DBPwd=value;
				}
			}
		
			private string _CNString="";
			public string CNString 
			{
				get
				{
					return _CNString;
				}
				set
				{
					_CNString=value;
				}
			}
		
			private string _ProviderName="";
			public string ProviderName 
			{
				get
				{
					return _ProviderName;
				}
				set
				{
					_ProviderName=value;
				}
			}
		
			private string _Remark="";
			public string Remark 
			{
				get
				{
					return _Remark;
				}
				set
				{
					_Remark=value;
				}
			}

			private DateTime _BeginDate=DateTime.Parse("1900-01-01");
			public DateTime BeginDate
			{
				get
				{
					return _BeginDate;
				}
				set
				{
					_BeginDate=value;
				}
			}
			private DateTime _EndDate=DateTime.Parse("1900-01-01");
			public DateTime EndDate
			{
				get
				{
					return _EndDate;
				}
				set
				{
					_EndDate=value;
				}
			}
		}
	}
}
