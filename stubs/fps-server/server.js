// Stand-in for the FPS payment server: a socket.io server that checks the access token and answers
// each "payment" event with that sale's amounts from SALES. Settings come from the environment:
// PORT (0 takes a free one), ACCESS_TOKEN, and SALES (JSON: sale token -> amounts by wire name).
const { Server } = require('socket.io');
const http = require('http');

const accessToken = process.env.ACCESS_TOKEN;
const sales = JSON.parse(process.env.SALES || '{}');

const httpServer = http.createServer();
const io = new Server(httpServer, { allowEIO3: true });

io.use((socket, next) =>
  socket.handshake.query.access_token === accessToken ? next() : next(new Error('unauthorized')));

io.on('connection', (socket) => {
  console.log(`connected ${socket.id}`);
  socket.on('payment', (info) => {
    const saleToken = info && info.sale_token;
    const known = typeof saleToken === 'string' && Object.hasOwn(sales, saleToken);
    console.log(`payment ${JSON.stringify(saleToken)} ${known ? 'found' : 'not found'}`);
    socket.emit('payment', { result: known, sale_token: saleToken, data_pay: known ? sales[saleToken] : null });
  });
});

httpServer.listen(Number(process.env.PORT || 0), '127.0.0.1', () => {
  console.log(`listening on port ${httpServer.address().port}`);
});
