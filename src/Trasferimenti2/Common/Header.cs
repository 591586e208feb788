using System;
using System.Text;

namespace Trasferimenti2.Common
{
	public class Header
	{
		public byte[] head = new byte[6];
		public Command Cmd
		{
			get {
				return (Command)head[0];
			}
			set {
				head[0] = (byte)value;
			}
		}
		public Response Rsp
		{
			get {
				return (Response)head[1];
			}
			set {
				head[1] = (byte)value;
			}
		}
		public int DataSize
		{
			get {
				return BitConverter.ToInt32(head, 2);
			}
			set {
				System.Buffer.BlockCopy(BitConverter.GetBytes(value), 0, head, 2, 4);
			}
		}
		public override string ToString()
		{
			return base.ToString() + " " + this.Cmd + " " + this.Rsp + " " + this.DataSize;
		}
		public void Initialize()
		{
			Initialize(null);
		}
		public void Initialize(Header h)
		{
			if (h == null)
			{
				this.Cmd = Command.NULL;
				this.Rsp = Response.NULL;
				this.DataSize = 0;
			}
			else
			{
				this.Cmd = h.Cmd;
				this.Rsp = h.Rsp;
				this.DataSize = h.DataSize;
			}
		}

		public Header(Command cmd, Response rsp)
		{
			this.Cmd = cmd;
			this.Rsp = rsp;
		}
		public Header()
		{
			Initialize();
		}
		public Header(byte[] val)
		{
			Head = val;
		}


		void verifica()
		{
			Header test = new Header();
			test.Cmd = Cmd;
			test.Rsp = this.Rsp;
			test.DataSize = this.DataSize;
		}

		public byte[] Head
		{
			get {
				return head;
			}
			set {
				head = value;
				verifica();
			}
		}
	}
}
