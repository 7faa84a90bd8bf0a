#!/usr/bin/env python3
# Stand-in for the game's World Manager, which is not rebuilt here: it listens on 127.0.0.1,
# prints the length of each read and sends each read back unchanged.
# Usage: python3 stubs/manager.py [port]   (default: the default config's Manager_Connect_Port)
import socket, sys, threading

def Serve(Connection, Address):
    with Connection:
        while True:
            Data = Connection.recv(65536)
            if not Data:
                print("%s:%d closed" % Address, flush=True)
                return
            print("%s:%d read %d bytes" % (Address[0], Address[1], len(Data)), flush=True)
            Connection.sendall(Data)

Port = int(sys.argv[1]) if len(sys.argv) > 1 else 7001
Server = socket.create_server(("127.0.0.1", Port))
print("World Manager stand-in listening on 127.0.0.1:%d" % Port, flush=True)
while True:
    Connection, Address = Server.accept()
    threading.Thread(target=Serve, args=(Connection, Address), daemon=True).start()
