#!/bin/bash
# Substituto do token A3: instala no repositório do Mono do usuário atual a
# autoridade de teste (confiável) e o certificado "EMPRESA TESTE LTDA" com a
# chave privada em My. Rodar de novo deixa um só certificado.
set -e
cd "$(dirname "$0")/certificado"
cert-sync --quiet --user ca.pem
certmgr -del -c My "EMPRESA TESTE LTDA" > /dev/null 2>&1 || true
certmgr -importKey -c -p 1234 My empresa.pfx > /dev/null
certmgr -add -c My empresa.cer > /dev/null
# O Windows não distingue maiúsculas no nome do repositório (o ServiceStatus abre "MY"); o Mono distingue.
ln -sfn My "$HOME/.config/.mono/certs/MY"
