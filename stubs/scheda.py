#!/usr/bin/env python3
# Non è codice del programma: fa le veci della scheda, cioè del suo bootloader seriale, per provare
# l'aggiornamento senza l'hardware. Apre un pseudo-terminale e ne stampa il percorso: è la porta da
# scegliere in Opzioni > Porta COM > Seleziona porta. Serve i record come li manda Programmer.cs:
# ':' poi in esadecimale len, addrH, addrL, tipo, dati, checksum (somma dei byte 0 modulo 256).
# Fa l'eco di ogni carattere e tiene per davvero 32 KB di flash, il byte hardware con BLJB, BSB e il
# livello di sicurezza.
#   file            dove salvare la flash dopo ogni scrittura (facoltativo)
#   --cella-guasta  indirizzo di una cella che resta a FF (per provare una verifica che fallisce)
import argparse, os, pty, tty

par = argparse.ArgumentParser()
par.add_argument('file', nargs='?')
par.add_argument('--cella-guasta', type=lambda s: int(s, 0))
arg = par.parse_args()

flash = bytearray(b'\xff' * 0x8000)
stato = {'hw': 0x00, 'bsb': 0xff, 'sicurezza': 0}   # BLJB (0x40) non ancora rimosso


def salva():
	if arg.file:
		with open(arg.file, 'wb') as f:
			f.write(flash)


def rispondi(rec):
	if sum(rec) % 256:
		return 'X\r\n'
	n, ind, tipo, dati = rec[0], rec[1] * 256 + rec[2], rec[3], rec[4:-1]
	if tipo == 0x00:
		for i, b in enumerate(dati):
			if ind + i != arg.cella_guasta:
				flash[ind + i] = b
		salva()
		return '.\r\n'
	if tipo == 0x03:
		if dati[0] == 0x07:
			flash[:] = b'\xff' * len(flash)
			salva()
		elif dati[:2] == b'\x0a\x04':
			stato['hw'] |= 0x40
		elif dati[0] == 0x06:
			stato['bsb'] = dati[1]
		elif dati[0] == 0x05:
			stato['sicurezza'] = dati[1]
		else:
			return ''   # reset e avvio dell'applicazione: nessuna risposta
		return '.\r\n'
	if tipo == 0x04:
		ini, fine = dati[0] * 256 + dati[1], dati[2] * 256 + dati[3]
		if dati[4] == 0x01:
			for a in range(ini, fine + 1):
				if flash[a] != 0xff:
					return '%04X\r\n' % a
			return '.\r\n'
		righe = ['%04X=%s\r\n' % (a, flash[a:min(a + 16, fine + 1)].hex().upper()) for a in range(ini, fine + 1, 16)]
		return '\r\n' + ''.join(righe)
	if tipo == 0x05:
		return '%02X.\r\n' % stato['hw']
	return ''


master, slave = pty.openpty()
tty.setraw(slave)
print(os.ttyname(slave), flush=True)
rec = None
while True:
	uscita = ''
	for c in os.read(master, 1024).decode('ascii', 'replace'):
		uscita += c   # eco
		if c == ':':
			rec = ''
		elif rec is not None:
			rec += c
			if len(rec) >= 2 and len(rec) == 2 * (int(rec[:2], 16) + 5):
				uscita += rispondi(bytes.fromhex(rec))
				rec = None
	os.write(master, uscita.encode('ascii'))
