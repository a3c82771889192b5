using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Windows;

namespace AlveNo
{
    class ConnectionManager
    {
        private Socket newClientCtrl;
        private Socket newClientExec;
        private int serverPort;
        private Socket serverSocket;
        private ManualResetEvent clientAcceptedRe;
        private Dictionary<Socket, Socket> execToCtrl;
        private Dictionary<Socket, ScriptServer> ctrlToServer;
        private DataBankPool dbPool;

        public ConnectionManager(int serverPort, Socket serverSocket, DataBankPool dbPool)
        {
            this.serverPort = serverPort;
            this.serverSocket = serverSocket;
            this.dbPool = dbPool;
            this.clientAcceptedRe = new ManualResetEvent(false);
            this.newClientCtrl = newClientExec = null;

            this.execToCtrl = new Dictionary<Socket, Socket>();
            this.ctrlToServer = new Dictionary<Socket, ScriptServer>();
        }

        public void beginAcceptScripts()
        {
            while (true)
            {
                clientAcceptedRe.Reset();
                serverSocket.BeginAccept(new AsyncCallback(newSocketCallback), serverSocket);
                clientAcceptedRe.WaitOne();
            }
        }

        private void newSocketCallback(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            Socket newClientSocket;
            try
            {
                newClientSocket = socket.EndAccept(ar);
            }
            catch (Exception)
            {
                // A failed accept still lets the loop accept the next client.
                clientAcceptedRe.Set();
                return;
            }

            if (newClientCtrl == null)
            {
                newClientCtrl = newClientSocket;
            }
            else
            {
                newClientExec = newClientSocket;
            }

            //once both client sockets have successfully accepted, spawn a server for them
            if (newClientCtrl != null && newClientExec != null)
            {
                //associate the exec to the ctrl for later lookup
                execToCtrl[newClientExec] = newClientCtrl;

                //spawn a new script server for this new connection
                DataBank thisDB = null;
                try
                {
                    if (Globals.EvreRelMain.currentActiveWorkbook != null)
                        thisDB = dbPool.getDB(Globals.EvreRelMain.currentActiveWorkbook);
                    else
                        thisDB = dbPool.getDB(Globals.EvreRelMain.Application.ActiveWorkbook);

                    string currSheetS = "";
                    try
                    {
                        currSheetS = Globals.EvreRelMain.Application.ActiveWorkbook.ActiveSheet.Name;
                    } catch
                    {
                        currSheetS = "";
                    }

                    ScriptServer scriptServer = new ScriptServer(newClientCtrl, newClientExec, thisDB, currSheetS);
                    ctrlToServer[newClientCtrl] = scriptServer;
                    //spawn the run() method on a new thread
                    scriptServer.spawnServer();
                    sendConnectionOk(newClientCtrl);
                } catch (Exception ex)
                {
                    sendConnectionFail(newClientCtrl);
                    execToCtrl.Remove(newClientExec);
                    newClientCtrl.Close();
                    newClientExec.Close();
                }
                
                this.newClientCtrl = newClientExec = null;
            }
            //singal to the logic loop that we are done with the logic related to this client (they are stored in a map until matching).  Thread is ready to pick up a different client
            clientAcceptedRe.Set();
        }

        private void sendConnectionOk(Socket ctrlSocket)
        {
            byte[] reply = new byte[]{0,0,0,0};
            ctrlSocket.Send(reply, 4, SocketFlags.None);
        }

        private void sendConnectionFail(Socket ctrlSocket)
        {
            byte[] reply = new byte[] { 1, 1, 1, 1 };
            ctrlSocket.Send(reply, 4, SocketFlags.None);
        }
    }
}
