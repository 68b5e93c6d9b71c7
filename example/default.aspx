<%@ Page Language="C#" %>
<%@ Register Assembly="Sys.FileUploadManager" Namespace="Sys.FileUploadManager.ServerControl" TagPrefix="fum" %>
<%@ Import Namespace="Sys.FileUploadManager" %>
<%@ Import Namespace="System.Data.SqlClient" %>
<%@ Import Namespace="TM.Controller" %>
<script runat="server">
    private delegate void Work(ref SqlTransaction transaction);

    protected void Page_Load(object sender, EventArgs e)
    {
        if (IsPostBack) return;
        if (string.IsNullOrEmpty(Request["key"]))
        {
            Manager.Start();
            ManagerX.Start();
        }
        else
        {
            Manager.LoadKey(Request["key"]);
            ManagerX.LoadKey(Request["key"]);
        }
    }

    protected void Page_PreRender(object sender, EventArgs e)
    {
        KeyLabel.Text = Manager.Key;
        KeyXLabel.Text = ManagerX.Key;
        List.Key = Manager.Key;
        List.SecureID = ListID.Text;
        List.SecurePWD = ListPWD.Text;
    }

    private FileUploadManagerData Data()
    {
        FileUploadManagerData data = new FileUploadManagerData();
        data.Descript = Descript.Text;
        data.Memo = Memo.Text;
        data.EnableSecure = EnableSecure.Checked;
        data.SecureID = SecureID.Text;
        data.SecurePWD = SecurePWD.Text;
        return data;
    }

    private void Run(Action action)
    {
        try
        {
            action();
            Message.Text = "OK";
        }
        catch (Exception ex)
        {
            Message.Text = HttpUtility.HtmlEncode(ex.Message);
        }
    }

    private void InTransaction(Work work)
    {
        Run(delegate
        {
            using (SqlConnection cn = CtrlDB.DefaultSqlConnection)
            {
                cn.Open();
                SqlTransaction transaction = cn.BeginTransaction();
                work(ref transaction);
                transaction.Commit();
            }
        });
    }

    protected void Save_Click(object sender, EventArgs e) { Run(delegate { Manager.Save(); }); }
    protected void SaveData_Click(object sender, EventArgs e) { Run(delegate { Manager.Save(Data()); }); }
    protected void RemoveAll_Click(object sender, EventArgs e) { Run(Manager.RemoveAll); }
    protected void LoadData_Click(object sender, EventArgs e)
    {
        FileUploadManagerData data = new FileUploadManagerData(Manager.Key);
        Descript.Text = data.Descript;
        Memo.Text = data.Memo;
        EnableSecure.Checked = data.EnableSecure;
        SecureID.Text = data.SecureID;
        SecurePWD.Text = data.SecurePWD;
    }
    protected void SaveX_Click(object sender, EventArgs e) { Run(delegate { ManagerX.Save(); }); }
    protected void SaveXData_Click(object sender, EventArgs e) { Run(delegate { ManagerX.Save(Data()); }); }
    protected void SaveXTransaction_Click(object sender, EventArgs e) { InTransaction(delegate(ref SqlTransaction t) { ManagerX.Save(ref t); }); }
    protected void SaveXDataTransaction_Click(object sender, EventArgs e) { InTransaction(delegate(ref SqlTransaction t) { ManagerX.Save(Data(), ref t); }); }
    protected void RemoveAllXTransaction_Click(object sender, EventArgs e) { InTransaction(delegate(ref SqlTransaction t) { ManagerX.RemoveAll(ref t); }); }
</script>
<html>
<head runat="server"><meta charset="utf-8" /><title>File upload module example</title></head>
<body>
<form id="form1" runat="server">
    <p>Message: <asp:Label ID="Message" runat="server" /></p>
    <h2>FileUploadManager <asp:Label ID="KeyLabel" runat="server" /></h2>
    <fum:FileUploadManager ID="Manager" runat="server" MaxUploadLimit="5" EnableTrashRecycle="true" />
    <p>
        Descript <asp:TextBox ID="Descript" runat="server" />
        Memo <asp:TextBox ID="Memo" runat="server" />
        <asp:CheckBox ID="EnableSecure" runat="server" Text="EnableSecure" />
        SecureID <asp:TextBox ID="SecureID" runat="server" />
        SecurePWD <asp:TextBox ID="SecurePWD" runat="server" />
    </p>
    <p>
        <asp:Button ID="Save" runat="server" Text="Save" OnClick="Save_Click" />
        <asp:Button ID="SaveData" runat="server" Text="Save with data" OnClick="SaveData_Click" />
        <asp:Button ID="LoadData" runat="server" Text="Load data" OnClick="LoadData_Click" />
        <asp:Button ID="RemoveAll" runat="server" Text="RemoveAll" OnClick="RemoveAll_Click" />
    </p>
    <h2>FileUploadManagerX <asp:Label ID="KeyXLabel" runat="server" /></h2>
    <fum:FileUploadManagerX ID="ManagerX" runat="server" MaxUploadLimit="5" EnableTrashRecycle="true" />
    <p>
        <asp:Button ID="SaveX" runat="server" Text="Save" OnClick="SaveX_Click" />
        <asp:Button ID="SaveXData" runat="server" Text="Save with data" OnClick="SaveXData_Click" />
        <asp:Button ID="SaveXTransaction" runat="server" Text="Save in a transaction" OnClick="SaveXTransaction_Click" />
        <asp:Button ID="SaveXDataTransaction" runat="server" Text="Save with data in a transaction" OnClick="SaveXDataTransaction_Click" />
        <asp:Button ID="RemoveAllXTransaction" runat="server" Text="RemoveAll in a transaction" OnClick="RemoveAllXTransaction_Click" />
    </p>
    <h2>FileUploadedList</h2>
    <p>
        SecureID <asp:TextBox ID="ListID" runat="server" />
        SecurePWD <asp:TextBox ID="ListPWD" runat="server" />
        <asp:Button ID="ShowList" runat="server" Text="List" />
    </p>
    <fum:FileUploadedList ID="List" runat="server" />
</form>
</body>
</html>
